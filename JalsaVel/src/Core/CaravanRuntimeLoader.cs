/*
 * Loads a caravan interior from an asset folder once and keeps it as a hidden GameObject tree that
 * survives scene loads. Preload reads CaravanMaterials.json into shared metadata, rejects any
 * format other than BSCENE02, decodes the binary scene file into per-part meshes and builds one
 * child object per part under an inactive root. Materials are shared per material name and
 * textures per file path and colour space, and both draw on the metadata and asset folder that
 * Preload stored first. ShowAt places and activates the root and Hide deactivates it; neither has
 * any effect before a successful Preload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalsaVel.Core
{
    /// <summary>
    /// Holds the decoded data for one scene part. Color includes the alpha, and Alpha keeps that
    /// same value separately for the transparency decision.
    /// </summary>
    internal sealed class CaravanScenePart
    {
        internal string Name;
        internal string MaterialName;
        internal Color Color;
        internal float Alpha;
        internal float Metallic;
        internal float Smoothness;
        internal Mesh Mesh;
    }

    internal static class CaravanRuntimeLoader
    {
        private sealed class TextureSetInfo
        {
            public string Albedo { get; set; }
            public string Normal { get; set; }
            public string MetallicGloss { get; set; }
            public bool Transparent { get; set; }
            public bool DoubleSided { get; set; }
        }

        private sealed class SpawnInfo
        {
            public float X { get; set; }
            public float Y { get; set; } = 0.85f;
            public float Z { get; set; }
            public float Yaw { get; set; }
        }

        private sealed class CreditInfo
        {
            public string Model { get; set; } = "";
            public string Author { get; set; } = "";
            public string License { get; set; } = "";
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Mirrors the shape of CaravanMaterials.json; Materials maps material names to optional
        /// texture paths relative to the asset folder.
        /// </summary>
        private sealed class AssetInfo
        {
            public string AssetVersion { get; set; } = "";
            public string Format { get; set; } = "";
            public string SceneFile { get; set; } = "CaravanScene.bin";
            public int Parts { get; set; }
            public int Triangles { get; set; }
            public Dictionary<string, TextureSetInfo> Materials { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public SpawnInfo Spawn { get; set; } = new();
            public CreditInfo Credit { get; set; } = new();
        }

        private const string Prefix = "[CaravanBSCENE]";
        /// <summary>
        /// These upper bounds are checked while decoding, so a damaged file fails the attempt
        /// instead of allocating huge arrays.
        /// </summary>
        private const int MaxParts = 5000;
        private const int MaxVertices = 2000000;
        private const int MaxIndices = 6000000;
        private const int MaxStringLength = 4096;

        /// <summary>
        /// This static state is shared by every method; root stays null until Preload completes,
        /// which is what IsLoaded reports.
        /// </summary>
        private static GameObject root;
        private static string assetDirectory = "";
        private static AssetInfo info;
        private static readonly List<Mesh> meshes = new();
        private static readonly Dictionary<string, Material> materialCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> textureCache = new(StringComparer.OrdinalIgnoreCase);

        internal static bool IsLoaded => root != null;
        internal static GameObject Root => root;
        /// <summary>
        /// Without metadata, the spawn falls back to the values SpawnInfo starts with: the origin,
        /// 0.85 up and no yaw.
        /// </summary>
        internal static Vector3 SpawnLocal => info != null ? new Vector3(info.Spawn.X, info.Spawn.Y, info.Spawn.Z) : new Vector3(0f, 0.85f, 0f);
        internal static Quaternion SpawnRotation => Quaternion.Euler(0f, info?.Spawn?.Yaw ?? 0f, 0f);
        internal static string AssetVersion => info?.AssetVersion ?? "-";
        internal static string ModelCredit => info?.Credit != null
            ? $"{info.Credit.Model} · {info.Credit.Author} · {info.Credit.License}"
            : "";

        /// <summary>
        /// Once loading has succeeded, later calls return at once, even with a different directory.
        /// Missing or invalid metadata, a wrong format or an undecodable scene throws before root
        /// is created.
        /// </summary>
        internal static void Preload(string directory)
        {
            if (IsLoaded) return;
            // assetDirectory and info must be set before CreatePart runs, because GetMaterial and
            // LoadTexture read them.
            assetDirectory = directory;
            string infoPath = Path.Combine(directory, "CaravanMaterials.json");
            if (!File.Exists(infoPath)) throw new FileNotFoundException("CaravanMaterials.json fehlt.", infoPath);

            string infoText = File.ReadAllText(infoPath, System.Text.Encoding.UTF8);
            info = JsonSerializer.Deserialize<AssetInfo>(infoText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("CaravanMaterials.json ist ungültig.");
            if (!string.Equals(info.Format, "BSCENE02", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Wohnwagenpaket besitzt nicht BSCENE02.");

            List<CaravanScenePart> parts = LoadScene(Path.Combine(directory, info.SceneFile ?? "CaravanScene.bin"));
            root = new GameObject("GalriniaRealCaravanInterior_BSCENE02");
            // DontDestroyOnLoad keeps the tree and its meshes alive across scene changes, and the
            // later SetActive(false) keeps it hidden until ShowAt.
            UnityEngine.Object.DontDestroyOnLoad(root);
            foreach (CaravanScenePart part in parts) CreatePart(root.transform, part);
            root.SetActive(false);
            ModLog.Warning($"{Prefix} Wohnwagen mit HausAuswahl-BSCENE-Technik vorgeladen · Asset={info.AssetVersion} · Parts={parts.Count} · Dreiecke≈{info.Triangles:N0}");
            ModLog.Warning($"{Prefix} Credit: {ModelCredit}");
        }

        /// <summary>
        /// The 12-byte minimum covers the 8 ASCII magic bytes plus the 4-byte part count that
        /// TryLoad reads next.
        /// </summary>
        private static List<CaravanScenePart> LoadScene(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 12) throw new InvalidDataException("Wohnwagen-Szenendatei ist zu klein.");
            string magic = System.Text.Encoding.ASCII.GetString(data, 0, 8);
            if (magic != "BSCENE02") throw new InvalidDataException("Ungültiges Szenenformat: " + magic);

            // Bevorzugt BSCENE02: Position+Normal+UV. Ältere Packages bleiben als Kompatibilitätspfad.
            if (TryLoad(data, 8, out var partsWithNormalsAndUvs)) return partsWithNormalsAndUvs;
            // The position-only layout is tried only after the full layout fails. Both start
            // reading at offset 8, so they differ only in the number of floats per vertex.
            if (TryLoad(data, 3, out var positionOnlyParts)) return positionOnlyParts;
            throw new InvalidDataException("CaravanScene.bin konnte nicht als BSCENE02 gelesen werden.");
        }

        /// <summary>
        /// Each part record holds the name and material strings, an RGBA colour, metallic,
        /// smoothness, the vertex and index counts, then vertexFloatCount floats per vertex and one
        /// uint per index. A failed bound check, a read past the end or leftover bytes all return
        /// false instead of throwing, so LoadScene can try the other layout.
        /// </summary>
        private static bool TryLoad(byte[] data, int vertexFloatCount, out List<CaravanScenePart> result)
        {
            result = null;
            try
            {
                int offset = 8;
                uint count = ReadUInt(data, ref offset);
                if (count == 0 || count > MaxParts) return false;
                var parts = new List<CaravanScenePart>((int)count);
                for (int i = 0; i < count; i++)
                {
                    string name = ReadString(data, ref offset);
                    string materialName = ReadString(data, ref offset);
                    float r = ReadFloat(data, ref offset), g = ReadFloat(data, ref offset), b = ReadFloat(data, ref offset), a = ReadFloat(data, ref offset);
                    float metallic = ReadFloat(data, ref offset), smoothness = ReadFloat(data, ref offset);
                    uint vertexCount = ReadUInt(data, ref offset), indexCount = ReadUInt(data, ref offset);
                    if (vertexCount == 0 || vertexCount > MaxVertices || indexCount == 0 || indexCount > MaxIndices || indexCount % 3 != 0) return false;
                    int vc = (int)vertexCount, ic = (int)indexCount;
                    // This is the byte count the part still needs, computed in long so large
                    // counts cannot wrap; e.g. 4 vertices of 8 floats plus 6 indices need 4*8*4 +
                    // 6*4 = 152 bytes.
                    long needed = (long)vc * vertexFloatCount * 4L + (long)ic * 4L;
                    if (needed < 0 || offset + needed > data.Length) return false;

                    var vertices = new Vector3[vc];
                    // With 3 floats per vertex neither array exists, and with 8 both do; the >= 6
                    // and >= 8 checks in the loop follow the same split.
                    var normals = vertexFloatCount >= 6 ? new Vector3[vc] : null;
                    var uvs = vertexFloatCount >= 8 ? new Vector2[vc] : null;
                    for (int v = 0; v < vc; v++)
                    {
                        vertices[v] = new Vector3(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));
                        if (vertexFloatCount >= 6) normals[v] = new Vector3(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));
                        if (vertexFloatCount >= 8) uvs[v] = new Vector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));
                    }
                    var indices = new int[ic];
                    for (int t = 0; t < ic; t++)
                    {
                        uint index = ReadUInt(data, ref offset);
                        // Every index must address an existing vertex of this part, and a single
                        // out-of-range value fails the whole attempt.
                        if (index >= vertexCount) return false;
                        indices[t] = (int)index;
                    }
                    var mesh = new Mesh { name = name };
                    // Parts with more than 65535 vertices switch to 32-bit indices, and this must
                    // happen before the triangles are assigned.
                    if (vc > 65535) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = vertices;
                    mesh.triangles = indices;
                    if (uvs != null) mesh.uv = uvs;
                    // Stored normals are used only if at least one has a squared length above
                    // 0.0001. An all-zero block makes Unity compute normals from the triangles
                    // instead.
                    bool hasNormals = false;
                    if (normals != null)
                    {
                        foreach (Vector3 normalV in normals) { if (normalV.sqrMagnitude > 0.0001f) { hasNormals = true; break; } }
                    }
                    if (hasNormals) mesh.normals = normals;
                    else mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    parts.Add(new CaravanScenePart { Name = name, MaterialName = materialName, Color = new Color(r,g,b,a), Alpha = a, Metallic = metallic, Smoothness = smoothness, Mesh = mesh });
                }
                // Requiring the offset to land exactly on the end is what rejects a file read with
                // the wrong floats per vertex, even when every count looked plausible.
                if (offset != data.Length) return false;
                result = parts;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mesh and material are assigned as shared, so parts with the same material name use a
        /// single Material instance.
        /// </summary>
        private static void CreatePart(Transform parent, CaravanScenePart part)
        {
            var go = new GameObject(part.Name);
            go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = part.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetMaterial(part);
            renderer.allowOcclusionWhenDynamic = false;
            renderer.forceRenderingOff = false;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            meshes.Add(part.Mesh);
        }

        /// <summary>
        /// The cache key is the material name alone, so the first part with a given name fixes its
        /// colour, metallic and smoothness. Later parts with that name reuse it unchanged.
        /// </summary>
        private static Material GetMaterial(CaravanScenePart part)
        {
            string key = part.MaterialName ?? "";
            if (materialCache.TryGetValue(key, out var existing)) return existing;
            // The chain tries URP, HDRP, built-in Standard and finally an unlit colour shader, and
            // loading fails only if none of them exists.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("HDRP/Lit")
                ?? Shader.Find("Standard")
                ?? Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("Kein kompatibler Shader gefunden.");
            var material = new Material(shader) { name = string.IsNullOrWhiteSpace(part.MaterialName) ? "CaravanMaterial" : part.MaterialName };
            // Property names differ between render pipelines, so each value is set only where the
            // shader has that property: _BaseColor and _Smoothness for URP, _Color and _Glossiness
            // for Standard.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", part.Color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", part.Color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", part.Metallic);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", part.Smoothness);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", part.Smoothness);

            TextureSetInfo maps = null;
            // A material without an entry leaves maps null, so every texture load returns null and
            // the material keeps its flat colour.
            info?.Materials?.TryGetValue(part.MaterialName ?? "", out maps);
            // Albedo loads as sRGB, while the normal and metallic-gloss maps load linear because
            // they hold data rather than colour.
            Texture2D albedo = LoadTexture(maps?.Albedo, linear: false);
            Texture2D normal = LoadTexture(maps?.Normal, linear: true);
            Texture2D metallicGloss = LoadTexture(maps?.MetallicGloss, linear: true);
            ApplyTexture(material, albedo, "_BaseMap", "_MainTex", "_BaseColorMap");
            ApplyTexture(material, normal, "_BumpMap", "_NormalMap");
            if (normal != null) material.EnableKeyword("_NORMALMAP");
            if (metallicGloss != null)
            {
                ApplyTexture(material, metallicGloss, "_MetallicGlossMap");
                if (material.HasProperty("_MetallicGlossMap")) material.EnableKeyword("_METALLICGLOSSMAP");
            }
            if (maps != null && maps.DoubleSided && material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
            // A part counts as transparent if its metadata says so or its alpha is below 0.995;
            // e.g. alpha 0.99 switches to blending, while 1.0 stays opaque.
            if ((maps != null && maps.Transparent) || part.Alpha < 0.995f) ConfigureTransparent(material);
            materialCache[key] = material;
            return material;
        }

        /// <summary>
        /// Textures are optional: this returns null for an empty path, a missing file or
        /// undecodable bytes. Forward slashes from the metadata become the local path separator.
        /// </summary>
        private static Texture2D LoadTexture(string relative, bool linear)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            string path = Path.Combine(assetDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return null;
            // The colour-space flag is part of the key because the same file loaded as sRGB and as
            // linear needs two separate textures.
            string key = path + "|" + linear;
            if (textureCache.TryGetValue(key, out var tex)) return tex;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // 2x2 is only a starting size: LoadImage resizes the texture to the image, and
                // markNonReadable drops the CPU-side copy after upload.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear)
                {
                    name = Path.GetFileNameWithoutExtension(path),
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4
                };
                if (!ImageConversion.LoadImage(texture, bytes, markNonReadable: true))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                textureCache[key] = texture;
                return texture;
            }
            catch (Exception ex) { ModLog.Warning($"{Prefix} Textur '{relative}' konnte nicht geladen werden: {ex.Message}"); return null; }
        }

        private static void ApplyTexture(Material material, Texture texture, params string[] properties)
        {
            if (texture == null) return;
            foreach (string property in properties)
            {
                if (material.HasProperty(property)) material.SetTexture(property, texture);
            }
        }

        /// <summary>
        /// _Surface 1 selects URP's transparent surface and _Mode 3 the Standard shader's
        /// transparent mode, while alpha blending, disabled depth writes and render queue 3000
        /// apply to both. Exceptions are ignored, leaving the material partly configured.
        /// </summary>
        private static void ConfigureTransparent(Material material)
        {
            try
            {
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
                if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.renderQueue = 3000;
            }
            catch { }
        }

        /// <summary>
        /// The rotation resets to identity, so parts keep the orientation stored in the file. Every
        /// child renderer, including those on inactive objects, is re-enabled.
        /// </summary>
        internal static void ShowAt(Vector3 worldOrigin)
        {
            if (root == null) return;
            root.transform.position = worldOrigin;
            root.transform.rotation = Quaternion.identity;
            root.SetActive(true);
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.allowOcclusionWhenDynamic = false;
            }
        }

        internal static void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// A string is a uint byte count followed by that many UTF-8 bytes, capped at 4096. A
        /// string that is too long or runs past the end throws, and TryLoad turns that into false.
        /// </summary>
        private static string ReadString(byte[] data, ref int offset)
        {
            uint byteCount = ReadUInt(data, ref offset);
            if (byteCount > MaxStringLength || offset + byteCount > data.Length) throw new InvalidDataException("Ungültige Textlänge");
            string text = System.Text.Encoding.UTF8.GetString(data, offset, (int)byteCount);
            offset += (int)byteCount;
            return text;
        }
        private static uint ReadUInt(byte[] data, ref int offset) { Ensure(data, offset, 4); uint value = BitConverter.ToUInt32(data, offset); offset += 4; return value; }
        private static float ReadFloat(byte[] data, ref int offset) { Ensure(data, offset, 4); float value = BitConverter.ToSingle(data, offset); offset += 4; return value; }
        /// <summary>
        /// The sum is computed in long so an offset near int.MaxValue cannot wrap, and a short read
        /// throws EndOfStreamException.
        /// </summary>
        private static void Ensure(byte[] data, int offset, int length) { if (offset < 0 || length < 0 || (long)offset + length > data.Length) throw new EndOfStreamException(); }
    }
}
