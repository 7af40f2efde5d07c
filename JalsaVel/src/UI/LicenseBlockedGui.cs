/*
 * Draws a full-screen blocking overlay that dims everything and centres a panel with the licence
 * status, the short device code and instructions. The instruction text depends on whether an admin
 * approval is pending, and the footer on whether a check is running. LicenseManager values are
 * read on each call, so the screen tracks their changes frame by frame.
 */
using System;
using UnityEngine;
using JalsaVel.Core.Licensing;

namespace JalsaVel.UI
{
    internal static class LicenseBlockedGui
    {
        internal static void Draw()
        {
            float w = Math.Min(760f, Screen.width - 40f);
            float h = 390f;
            // The panel is centred, with a fixed 390 px height and a width capped at 760 px or the
            // screen width minus 40.
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

            // In Unity's OnGUI, a lower depth draws on top, so this very low value keeps the
            // overlay above other OnGUI scripts.
            GUI.depth = -20000;
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.84f);
            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none);
            GUI.color = oldColor;
            GUI.Box(r, GUIContent.none);

            GUI.Label(new Rect(r.x + 30, r.y + 24, r.width - 60, 36), "WIRTSCHAFTSMODUS GALRINIA · ONLINE-LIZENZ");
            GUI.Label(new Rect(r.x + 30, r.y + 76, r.width - 60, 72), LicenseManager.StatusMessage);

            GUI.Label(new Rect(r.x + 30, r.y + 155, r.width - 60, 28), "Dein Gerätecode:");
            GUI.Box(new Rect(r.x + 30, r.y + 187, 260, 34), GUIContent.none);
            GUI.Label(new Rect(r.x + 42, r.y + 194, 236, 24), LicenseManager.HardwareShort);

            // The text switches between pending-approval guidance and the automatic-recheck
            // explanation.
            string instruction = LicenseManager.WaitingForAdmin ?
                "Die Anfrage wurde automatisch an den Lizenzserver gesendet.\nGalrinia kann dich jetzt direkt im Adminportal freischalten. Du musst keine license.dat mehr kopieren." :
                "Die Mod prüft die Lizenz automatisch. Bei einem kurzen Serverausfall bleibt eine zuletzt bestätigte Online-Lizenz bis zu 72 Stunden gültig.";
            GUI.Label(new Rect(r.x + 30, r.y + 238, r.width - 60, 86), instruction);

            string status = LicenseManager.IsChecking ? "Lizenzprüfung läuft …" : "Automatische erneute Prüfung aktiv · Mod 5.0.30";
            GUI.Label(new Rect(r.x + 30, r.y + 342, r.width - 60, 28), status);
        }
    }
}
