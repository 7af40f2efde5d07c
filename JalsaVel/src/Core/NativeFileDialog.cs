using System;
using System.Runtime.InteropServices;

namespace JalsaVel.Core
{
    /// <summary>
    /// The Windows "Öffnen" dialog (comdlg32) for picking a PNG. It blocks until the player closes
    /// it. Off Windows it reports an error, so the caller shows its folder hint instead.
    /// </summary>
    internal static class NativeFileDialog
    {
        private const int MaxPath = 1024;
        private const int OfnNoChangeDir = 0x00000008;
        private const int OfnPathMustExist = 0x00000800;
        private const int OfnFileMustExist = 0x00001000;
        private const int OfnExplorer = 0x00080000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileName(ref OpenFileName dialog);

        [DllImport("comdlg32.dll", EntryPoint = "CommDlgExtendedError")]
        private static extern int CommDlgExtendedError();

        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// True with the chosen path. False with an empty error when the player cancelled, or with
        /// the reason when no dialog could be shown.
        /// </summary>
        internal static bool TryPickPng(out string path, out string error)
        {
            path = string.Empty;
            error = string.Empty;
            if (!OperatingSystem.IsWindows())
            {
                error = "Dateiauswahl gibt es nur unter Windows";
                return false;
            }

            IntPtr buffer = Marshal.AllocHGlobal(MaxPath * sizeof(char));
            try
            {
                // An empty first character tells the dialog there is no preset file name.
                Marshal.WriteInt16(buffer, 0);
                var dialog = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = "PNG-Bilder (*.png)\0*.png\0\0",
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = MaxPath,
                    lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    lpstrTitle = "Firmenlogo auswählen",
                    lpstrDefExt = "png",
                    // NoChangeDir keeps the working directory, which ModPaths builds on.
                    Flags = OfnExplorer | OfnFileMustExist | OfnPathMustExist | OfnNoChangeDir
                };
                if (GetOpenFileName(ref dialog))
                {
                    path = Marshal.PtrToStringUni(buffer) ?? string.Empty;
                    return path.Length > 0;
                }

                int code = CommDlgExtendedError();
                if (code != 0)
                    error = $"Dateiauswahl fehlgeschlagen (Fehler {code})";
                return false;
            }
            catch (Exception ex)
            {
                error = "Dateiauswahl nicht verfügbar: " + ex.Message;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
