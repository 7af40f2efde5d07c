/*
 * Draws the ride-announcer and online-moderation panels of the fairground manager menu as
 * immediate-mode GUI, run again every GUI pass. Each button or toggle calls a RideAnnouncerManager
 * setter or action straight away, and the labels read its current values back. The moderation half
 * keeps its state in shared static fields. Sign-in and page requests run through
 * StartModerationTask, which hands each result back as an Action on the moderationUi queue.
 * RefreshModerationState drains that queue, so shared fields change only at that point. A
 * generation counter that SignOutModeration increments drops results from requests started before
 * a sign-out.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Status panel for a ride the player does not own yet: it shows read-only mode, file and cache
    /// counts, and offers only the global NPC volume and hearing-distance controls. The outer box
    /// is 420 high and the control box starts 252 below y, so callers must leave room for both.
    /// </summary>
    private static void DrawAnnouncerNpcStatus(Rect area, RideAnnouncerManager.RideConfig cfg, float y)
    {
        GUI.Box(new Rect(area.x + 28f, y, area.width - 56f, 420f), GUIContent.none, GUI.skin.box);

        GUI.Label(new Rect(area.x + 44f, y + 16f, area.width - 88f, 34f), "NPC-Rekommandeur aktiv", GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 58f, area.width - 88f, 54f),
            "Dieses Fahrgeschäft gehört dir noch nicht. Standardansagen werden automatisch abgespielt, können aber erst nach dem Kauf bearbeitet oder aufgenommen werden.",
            GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 124f, area.width - 88f, 28f),
            "Modus: " + RideAnnouncerManager.GetModeText(cfg.RideName),
            GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 156f, area.width - 88f, 28f),
            $"Standardansagen: {RideAnnouncerManager.GetFileCount(cfg.RideName)} · Cache: {RideAnnouncerManager.GetCachedFileCount(cfg.RideName)}/{RideAnnouncerManager.GetFileCount(cfg.RideName)}",
            GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 188f, area.width - 88f, 28f),
            $"NPC-Lautstärke global: {RideAnnouncerManager.DefaultNpcVolume * 100f:0}%",
            GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 216f, area.width - 88f, 28f),
            "Status: " + RideAnnouncerManager.GetNpcStatusText(cfg.RideName),
            GUI.skin.label);

        // The control box below the text has two rows 38 apart: volume at boxY+8 and hearing
        // distance at boxY+46, with a note at boxY+92.
        float boxY = y + 252f;
        GUI.Box(new Rect(area.x + 28f, boxY, area.width - 56f, 148f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 44f, boxY + 12f, 190f, 28f),
            $"Default-Ansagen: {RideAnnouncerManager.DefaultNpcVolume * 100f:0}%", GUI.skin.label);
        // Relative buttons pass the current value plus or minus 0.25 (25 percent); any clamping is
        // left to SetDefaultNpcVolume. For example, 1.0 minus one click gives 0.75, shown as
        // "75%".
        if (ManualButton(new Rect(area.x + 235f, boxY + 8f, 58f, 32f), "-25%", true)) RideAnnouncerManager.SetDefaultNpcVolume(RideAnnouncerManager.DefaultNpcVolume - 0.25f);
        if (ManualButton(new Rect(area.x + 301f, boxY + 8f, 58f, 32f), "+25%", true)) RideAnnouncerManager.SetDefaultNpcVolume(RideAnnouncerManager.DefaultNpcVolume + 0.25f);
        if (ManualButton(new Rect(area.x + 367f, boxY + 8f, 66f, 32f), "100%", true)) RideAnnouncerManager.SetDefaultNpcVolume(1f);
        if (ManualButton(new Rect(area.x + 441f, boxY + 8f, 66f, 32f), "200%", true)) RideAnnouncerManager.SetDefaultNpcVolume(2f);
        if (ManualButton(new Rect(area.x + 515f, boxY + 8f, 66f, 32f), "300%", true)) RideAnnouncerManager.SetDefaultNpcVolume(3f);
        if (ManualButton(new Rect(area.x + 589f, boxY + 8f, 66f, 32f), "400%", true)) RideAnnouncerManager.SetDefaultNpcVolume(4f);
        // Hearing distance follows the same pattern as volume: ±5 m steps from the current value,
        // or fixed presets of 15, 24, 35 or 50 m.
        GUI.Label(new Rect(area.x + 44f, boxY + 50f, 190f, 28f),
            $"NPC-Hörweite: {RideAnnouncerManager.DefaultNpcHearingDistance:0} m", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 235f, boxY + 46f, 58f, 32f), "-5 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(RideAnnouncerManager.DefaultNpcHearingDistance - 5f);
        if (ManualButton(new Rect(area.x + 301f, boxY + 46f, 58f, 32f), "+5 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(RideAnnouncerManager.DefaultNpcHearingDistance + 5f);
        if (ManualButton(new Rect(area.x + 367f, boxY + 46f, 66f, 32f), "15 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(15f);
        if (ManualButton(new Rect(area.x + 441f, boxY + 46f, 66f, 32f), "24 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(24f);
        if (ManualButton(new Rect(area.x + 515f, boxY + 46f, 66f, 32f), "35 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(35f);
        if (ManualButton(new Rect(area.x + 589f, boxY + 46f, 66f, 32f), "50 m", true)) RideAnnouncerManager.SetDefaultNpcHearingDistance(50f);
        GUI.Label(new Rect(area.x + 44f, boxY + 92f, area.width - 88f, 40f),
            "Gilt sofort für alle nicht gekauften Fahrgeschäfte. Kein Besucherbonus · keine Parkatmosphäre.", GUI.skin.label);
    }

    /// <summary>
    /// Settings panel for an owned ride. Each row compares the toggle result with cfg and calls a
    /// setter only when the value changed, so an unchanged toggle causes no write. Rows move down
    /// by 38, 42, 42, 44 and 50 units from the given y.
    /// </summary>
    private static void DrawAnnouncerSettings(Rect area, RideAnnouncerManager.RideConfig cfg, float y)
    {
        // ManualToggle returns the new state; comparing it with cfg.Enabled turns a click into a
        // single SetEnabled call rather than one on every frame.
        bool enabled = ManualToggle(new Rect(area.x + 30f, y, 270f, 30f), cfg.Enabled, "Rekommandeur aktiv");
        if (enabled != cfg.Enabled) RideAnnouncerManager.SetEnabled(cfg.RideName, enabled);

        bool spatial = ManualToggle(new Rect(area.x + 320f, y, 220f, 30f), cfg.Spatial3D, "3D-Sound");
        if (spatial != cfg.Spatial3D) RideAnnouncerManager.SetSpatial(cfg.RideName, spatial);

        y += 38f;
        bool requireEmployee = ManualToggle(new Rect(area.x + 30f, y, 290f, 30f), cfg.RequireEmployee, "Nur mit Mitarbeiter");
        if (requireEmployee != cfg.RequireEmployee) RideAnnouncerManager.SetRequireEmployee(cfg.RideName, requireEmployee);
        GUI.Label(new Rect(area.x + 350f, y, 300f, 28f),
            $"Dateien: {RideAnnouncerManager.GetFileCount(cfg.RideName)} · Bonus: +{RideAnnouncerManager.GetRideVisitorBonusPercent(cfg.RideName)} %", GUI.skin.label);

        y += 42f;
        GUI.Label(new Rect(area.x + 30f, y, 155f, 28f), $"Lautstärke: {cfg.Volume * 100f:0}%", GUI.skin.label);
        // Per-ride volume uses the same 0.25 step as the global NPC volume, with presets from 1.0
        // to 3.0. The park atmosphere percentage on the same row is read for all rides, not for
        // this one.
        if (ManualButton(new Rect(area.x + 175f, y, 62f, 32f), "-25%", true)) RideAnnouncerManager.SetVolume(cfg.RideName, cfg.Volume - 0.25f);
        if (ManualButton(new Rect(area.x + 245f, y, 62f, 32f), "+25%", true)) RideAnnouncerManager.SetVolume(cfg.RideName, cfg.Volume + 0.25f);
        if (ManualButton(new Rect(area.x + 315f, y, 72f, 32f), "100%", true)) RideAnnouncerManager.SetVolume(cfg.RideName, 1f);
        if (ManualButton(new Rect(area.x + 395f, y, 72f, 32f), "200%", true)) RideAnnouncerManager.SetVolume(cfg.RideName, 2f);
        if (ManualButton(new Rect(area.x + 475f, y, 72f, 32f), "300%", true)) RideAnnouncerManager.SetVolume(cfg.RideName, 3f);
        GUI.Label(new Rect(area.x + 560f, y, 175f, 28f),
            $"Atmosphäre: {RideAnnouncerManager.GetParkAtmospherePercent()} %", GUI.skin.label);

        y += 42f;
        GUI.Label(new Rect(area.x + 30f, y, 155f, 28f), $"Hörweite: {cfg.HearingDistance:0} m", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 175f, y, 62f, 32f), "-5 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, cfg.HearingDistance - 5f);
        if (ManualButton(new Rect(area.x + 245f, y, 62f, 32f), "+5 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, cfg.HearingDistance + 5f);
        if (ManualButton(new Rect(area.x + 315f, y, 72f, 32f), "15 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, 15f);
        if (ManualButton(new Rect(area.x + 395f, y, 72f, 32f), "24 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, 24f);
        if (ManualButton(new Rect(area.x + 475f, y, 72f, 32f), "35 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, 35f);
        if (ManualButton(new Rect(area.x + 555f, y, 72f, 32f), "50 m", true)) RideAnnouncerManager.SetHearingDistance(cfg.RideName, 50f);

        y += 42f;
        GUI.Label(new Rect(area.x + 30f, y, 115f, 28f), "Intervall:", GUI.skin.label);
        // Frequency is stored as index 0, 1 or 2 and matches the order of these names. The current
        // index gets a "● " prefix, so Frequency 1 shows "● Normal".
        string[] frequencyNames = { "Selten", "Normal", "Häufig" };
        for (int i = 0; i < 3; i++)
        {
            string text = (cfg.Frequency == i ? "● " : "") + frequencyNames[i];
            if (ManualButton(new Rect(area.x + 145f + i * 112f, y, 102f, 32f), text, true))
                RideAnnouncerManager.SetFrequency(cfg.RideName, i);
        }

        y += 44f;
        if (ManualButton(new Rect(area.x + 30f, y, 150f, 38f), "Testansage", true))
            RideAnnouncerManager.Test(cfg.RideName);
        if (ManualButton(new Rect(area.x + 190f, y, 150f, 38f), "Ansageordner", true))
            RideAnnouncerManager.OpenFolder(cfg.RideName);
        if (ManualButton(new Rect(area.x + 350f, y, 150f, 38f), "Neu laden", true))
            RideAnnouncerManager.ReloadCache(cfg.RideName);

        // This recording state is read once and used both for the start/stop button and for the
        // status text below, so both agree within one frame.
        bool recordingNow = RideAnnouncerManager.IsRecording(cfg.RideName);
        if (!recordingNow)
        {
            if (ManualButton(new Rect(area.x + 510f, y, 144f, 38f), "● Aufnahme", true))
                RideAnnouncerManager.StartRecording(cfg.RideName);
        }
        else if (ManualButton(new Rect(area.x + 510f, y, 144f, 38f), "■ Stoppen", true))
        {
            RideAnnouncerManager.StopRecording(cfg.RideName);
        }

        y += 50f;
        GUI.Box(new Rect(area.x + 28f, y, area.width - 56f, 110f), GUIContent.none, GUI.skin.box);
        string recordingStatus;
        // The countdown check comes first, so during the countdown before a recording the
        // countdown seconds are shown instead of "AUFNAHME LÄUFT" or the playback state.
        if (RideAnnouncerManager.IsRecordingCountdown(cfg.RideName))
            recordingStatus = $"AUFNAHME STARTET IN {RideAnnouncerManager.GetRecordingCountdown(cfg.RideName)} …";
        else if (recordingNow)
            recordingStatus = "AUFNAHME LÄUFT";
        else
            recordingStatus = RideAnnouncerManager.IsPlaying(cfg.RideName) ? "Ansage wird abgespielt" : "Bereit";
        GUI.Label(new Rect(area.x + 44f, y + 10f, area.width - 88f, 24f),
            $"Status: {recordingStatus} · Cache: {RideAnnouncerManager.GetCachedFileCount(cfg.RideName)}/{RideAnnouncerManager.GetFileCount(cfg.RideName)}",
            GUI.skin.label);
        // A null or blank last-recording path shows the "no recording" text; otherwise only the
        // file name is shown, not the full path.
        string lastRecording = RideAnnouncerManager.GetLastRecordingFile(cfg.RideName);
        string lastText = string.IsNullOrWhiteSpace(lastRecording)
            ? "Noch keine eigene Aufnahme."
            : "Letzte Aufnahme: " + System.IO.Path.GetFileName(lastRecording);
        GUI.Label(new Rect(area.x + 44f, y + 36f, area.width - 88f, 24f), lastText, GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 62f, area.width - 88f, 42f),
            $"Ansagen gespielt: {RideAnnouncerManager.AnnouncementsPlayed:N0} · zusätzliche Besucher: {RideAnnouncerManager.BonusVisitors:N0}. " +
            "1–2 Ansagen: +5 %, 3–5: +8 %, ab 6: +10 %.", GUI.skin.label);
    }


    /// <summary>
    /// Microphone setup panel in three boxes: choice of backend and device, a live test with a
    /// level meter, and processing options such as normalisation, silence trimming, gain and the
    /// recording countdown.
    /// </summary>
    private static void DrawAnnouncerMicrophoneStudio(Rect area, RideAnnouncerManager.RideConfig cfg, float y)
    {
        GUI.Box(new Rect(area.x + 28f, y, area.width - 56f, 122f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 44f, y + 10f, 150f, 24f), "Aufnahmemethode:", GUI.skin.label);
        GUI.Label(new Rect(area.x + 194f, y + 10f, 300f, 24f), RideAnnouncerManager.MicrophoneBackendName, GUI.skin.label);
        if (ManualButton(new Rect(area.x + 505f, y + 7f, 150f, 30f), "Methode wechseln", true))
            RideAnnouncerManager.CycleMicrophoneBackend();

        GUI.Label(new Rect(area.x + 44f, y + 46f, 120f, 24f), "Unity-Gerät:", GUI.skin.label);
        string selectedMicrophone = RideAnnouncerManager.SelectedMicrophone;
        // An empty device name is replaced only for display; SelectedMicrophone itself stays
        // unchanged.
        if (string.IsNullOrWhiteSpace(selectedMicrophone)) selectedMicrophone = "Kein Gerät gefunden";
        GUI.Label(new Rect(area.x + 164f, y + 46f, area.width - 330f, 24f), selectedMicrophone, GUI.skin.label);
        if (ManualButton(new Rect(area.x + 44f, y + 80f, 145f, 30f), "< Vorheriges", true))
            RideAnnouncerManager.SelectPreviousMicrophone();
        if (ManualButton(new Rect(area.x + 199f, y + 80f, 145f, 30f), "Nächstes >", true))
            RideAnnouncerManager.SelectNextMicrophone();
        GUI.Label(new Rect(area.x + 365f, y + 83f, 290f, 24f),
            $"Gefundene Geräte: {RideAnnouncerManager.GetMicrophoneDevices().Length}", GUI.skin.label);

        y += 96f;
        GUI.Box(new Rect(area.x + 28f, y, area.width - 56f, 132f), GUIContent.none, GUI.skin.box);
        // Start and stop share one button position, and which one appears depends on
        // IsMicrophoneTestRunning on this frame.
        if (!RideAnnouncerManager.IsMicrophoneTestRunning)
        {
            if (ManualButton(new Rect(area.x + 44f, y + 12f, 190f, 36f), "Mikrofon testen", true))
                RideAnnouncerManager.StartMicrophoneTest();
        }
        else if (ManualButton(new Rect(area.x + 44f, y + 12f, 190f, 36f), "Test stoppen", true))
        {
            RideAnnouncerManager.StopMicrophoneTest();
        }
        // Playback passes HasMicrophoneTestPlayback where the other buttons pass true, which ties
        // the button to an existing test result.
        if (ManualButton(new Rect(area.x + 246f, y + 12f, 190f, 36f), "Testergebnis abspielen",
            RideAnnouncerManager.HasMicrophoneTestPlayback))
            RideAnnouncerManager.PlayMicrophoneTest();

        // The peak is scaled by 4 and clamped to 0..1, so a peak of 0.25 or more fills the bar. A
        // peak of 0.1 gives 0.4, which is 426 × 0.4 ≈ 170 units of fill.
        float meter = Mathf.Clamp01(RideAnnouncerManager.MicrophoneTestPeak * 4f);
        GUI.Box(new Rect(area.x + 44f, y + 60f, 430f, 18f), GUIContent.none, GUI.skin.box);
        // With a zero meter the fill box is skipped, so no zero-width box is drawn.
        if (meter > 0f) GUI.Box(new Rect(area.x + 46f, y + 62f, 426f * meter, 14f), GUIContent.none, GUI.skin.button);
        GUI.Label(new Rect(area.x + 486f, y + 56f, 170f, 24f),
            $"Peak: {RideAnnouncerManager.MicrophoneTestPeak:0.000}", GUI.skin.label);
        GUI.Label(new Rect(area.x + 44f, y + 88f, area.width - 88f, 28f),
            $"Status: {RideAnnouncerManager.MicrophoneTestStatus} · RMS: {RideAnnouncerManager.MicrophoneTestRms:0.0000}",
            GUI.skin.label);

        y += 144f;
        GUI.Box(new Rect(area.x + 28f, y, area.width - 56f, 138f), GUIContent.none, GUI.skin.box);
        bool normalize = ManualToggle(new Rect(area.x + 44f, y + 12f, 270f, 28f),
            RideAnnouncerManager.AutoNormalizeMicrophone, "Automatisch normalisieren");
        if (normalize != RideAnnouncerManager.AutoNormalizeMicrophone)
            RideAnnouncerManager.SetAutoNormalizeMicrophone(normalize);
        bool trimSilence = ManualToggle(new Rect(area.x + 330f, y + 12f, 285f, 28f),
            RideAnnouncerManager.TrimMicrophoneSilence, "Stille am Anfang/Ende entfernen");
        if (trimSilence != RideAnnouncerManager.TrimMicrophoneSilence)
            RideAnnouncerManager.SetTrimMicrophoneSilence(trimSilence);

        // Gain moves in 0.25 steps and the countdown in whole seconds, each from its current
        // value; any range limits are up to the setters.
        GUI.Label(new Rect(area.x + 44f, y + 52f, 160f, 26f),
            $"Verstärkung: {RideAnnouncerManager.MicrophoneGain:0.00}×", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 210f, y + 50f, 70f, 30f), "−", true))
            RideAnnouncerManager.SetMicrophoneGain(RideAnnouncerManager.MicrophoneGain - 0.25f);
        if (ManualButton(new Rect(area.x + 290f, y + 50f, 70f, 30f), "+", true))
            RideAnnouncerManager.SetMicrophoneGain(RideAnnouncerManager.MicrophoneGain + 0.25f);
        GUI.Label(new Rect(area.x + 390f, y + 52f, 155f, 26f),
            $"Countdown: {RideAnnouncerManager.RecordingCountdownSeconds}s", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 545f, y + 50f, 50f, 30f), "−", true))
            RideAnnouncerManager.SetRecordingCountdownSeconds(RideAnnouncerManager.RecordingCountdownSeconds - 1);
        if (ManualButton(new Rect(area.x + 603f, y + 50f, 50f, 30f), "+", true))
            RideAnnouncerManager.SetRecordingCountdownSeconds(RideAnnouncerManager.RecordingCountdownSeconds + 1);
        GUI.Label(new Rect(area.x + 44f, y + 92f, area.width - 88f, 34f),
            "Empfehlung: Erst testen, normal sprechen und den Pegel auf „Gut“ oder „Sehr gut“ bringen. Danach im Reiter Ansagen aufnehmen.",
            GUI.skin.label);
    }

    /// <summary>
    /// Clears field focus and the typed password, and leaves the e-mail as it is.
    /// </summary>
    private static void ClearModerationInput()
    {
        moderationFocusedField = ModerationField.None;
        moderationPassword = "";
    }

    /// <summary>
    /// Minimal text field drawn by hand: a pending mouse click inside the box gives it focus, and
    /// KeyDown events then edit the returned string. Callers must assign the return value back, as
    /// DrawModerationSignIn does, because the input is not stored here. While moderationBusy is
    /// set, clicks and keys are ignored.
    /// </summary>
    private static string DrawModerationField(Rect box, ModerationField field, string value, int maxLength, bool masked = false)
    {
        if (!moderationBusy && mouseClickPending && box.Contains(mouseGuiPosition))
        {
            // The click is consumed here, so a single click can focus only one field per frame.
            mouseClickPending = false;
            moderationFocusedField = field;
        }

        bool focused = moderationFocusedField == field && !moderationBusy;
        if (focused)
        {
            Event keyEvent = Event.current;
            if (keyEvent is not null && keyEvent.type == EventType.KeyDown)
            {
                if (keyEvent.keyCode == KeyCode.Backspace)
                {
                    if (value.Length > 0)
                    {
                        int last = value.Length - 1;
                        // Backspace removes a whole surrogate pair when the last two UTF-16 units
                        // form one, so an emoji is deleted in one step and no half character is
                        // left behind.
                        if (last > 0 && char.IsSurrogatePair(value[last - 1], value[last])) last--;
                        value = value[..last];
                    }

                    keyEvent.Use();
                }
                else if (keyEvent.keyCode == KeyCode.Tab)
                {
                    // Tab switches focus between Email and Password; from any other field it
                    // clears focus.
                    moderationFocusedField = field switch
                    {
                        ModerationField.Email => ModerationField.Password,
                        ModerationField.Password => ModerationField.Email,
                        _ => ModerationField.None
                    };
                    keyEvent.Use();
                }
                else if (keyEvent.keyCode != KeyCode.Escape &&
                         !char.IsControl(keyEvent.character) &&
                         value.Length < maxLength)
                {
                    value += keyEvent.character;
                    keyEvent.Use();
                }
            }
        }

        GUI.Box(box, GUIContent.none);
        if (focused) DrawAccentLine(new Rect(box.x + 2f, box.y + box.height - 2f, box.width - 4f, 2f));
        const float characterWidth = 8f;
        // Characters that fit are estimated at 8 units each after 22 units of padding. A 470-wide
        // box gives (470 − 22) / 8 = 56, and at least 1 is always kept.
        int visibleLength = Math.Max(1, (int)((box.width - 22f) / characterWidth));
        int shown = Math.Min(value.Length, visibleLength);
        // Unmasked text shows the last characters that fit, so the end of long input stays
        // visible. Masked text shows one bullet per UTF-16 unit up to that limit.
        string visible = masked ? new string('•', shown) : value[^shown..];
        GUI.Label(new Rect(box.x + 8f, box.y + 4f, box.width - 16f, box.height - 4f), visible);
        return value;
    }

    /// <summary>
    /// Must run before the moderation UI draws each frame. It signs out 15 seconds before the admin
    /// session expires, so no request goes out with a token about to lapse, then applies every
    /// queued result from background tasks on the calling thread.
    /// </summary>
    private static void RefreshModerationState()
    {
        if (moderationOwner && DateTime.UtcNow.AddSeconds(15) >= moderationExpiresUtc)
            SignOutModeration("Admin-Sitzung abgelaufen. Bitte erneut anmelden.");
        while (moderationUi.TryDequeue(out Action apply))
            apply();
    }

    /// <summary>
    /// Ends the admin session and resets every moderation field to its empty state. Incrementing
    /// moderationGeneration makes any request still running drop its result and its busy reset,
    /// which is why busy is cleared here directly.
    /// </summary>
    private static void SignOutModeration(string status)
    {
        moderationGeneration++;
        moderationToken = "";
        ClearModerationInput();
        moderationOwner = false;
        moderationBusy = false;
        moderationLoaded = false;
        moderationSelection = null;
        moderationReason = "";
        moderationSearch = "";
        moderationAppliedSearch = "";
        moderationAccounts = Array.Empty<ModerationAccount>();
        moderationOffset = 0;
        moderationMore = false;
        moderationStatus = status;
        ResetAdminEvents();
    }

    /// <summary>
    /// Sign-in form, shown without an admin session. Fields and button sit at fixed offsets below
    /// area.y + 55 and are at most 470 wide.
    /// </summary>
    private static void DrawModerationSignIn(Rect area)
    {
        float x = area.x + 24f;
        float width = Math.Min(470f, area.width - 48f);
        float y = area.y + 55f;
        GUI.Label(new Rect(x, y, width, 25f), "Inhaber-Anmeldung für Events und Online-Konten. Dein Spielkonto bleibt unverändert.");
        GUI.Label(new Rect(x, y + 32f, width, 20f), "E-Mail des Adminportals");
        moderationEmail = DrawModerationField(new Rect(x, y + 53f, width, 30f), ModerationField.Email, moderationEmail, 160);
        GUI.Label(new Rect(x, y + 92f, width, 20f), "Passwort");
        moderationPassword = DrawModerationField(new Rect(x, y + 113f, width, 30f), ModerationField.Password, moderationPassword, 256, true);
        if (!moderationBusy && ManualButton(new Rect(x, y + 153f, 160f, 32f), "Als Admin anmelden", true))
        {
            // E-mail and password are copied and the input is cleared before the request, so the
            // typed password does not stay in the field whether the sign-in works or fails.
            string email = moderationEmail.Trim(), password = moderationPassword;
            ClearModerationInput();
            if (email.Length == 0 || password.Length == 0)
            {
                moderationStatus = "E-Mail und Passwort eingeben.";
            }
            else
            {
                moderationStatus = "";
                // showErrors is false because the lambda catches its own exceptions and returns a
                // specific status message instead of the generic one.
                StartModerationTask(async () =>
                {
                    try
                    {
                        var (token, expires) = await OnlineManager.SignInGameModeratorAsync(email, password);
                        // The returned Action runs later from RefreshModerationState. Setting
                        // moderationLoaded to false marks the account list as not yet loaded for
                        // the new session.
                        return () =>
                        {
                            moderationToken = token;
                            moderationExpiresUtc = expires;
                            moderationOwner = true;
                            moderationLoaded = false;
                        };
                    }
                    catch
                    {
                        return () => moderationStatus = "Anmeldung nicht möglich. Verwende dein bestehendes Besitzerkonto.";
                    }
                }, false);
            }
        }

        GUI.Label(new Rect(x, y + 194f, width, 25f), moderationBusy ? "Anmeldung läuft …" : moderationStatus);
    }

    /// <summary>
    /// Runs one moderation request at a time: while moderationBusy is set, later calls are ignored.
    /// The task returns an Action that changes the fields, and that Action is only queued, so
    /// shared state changes on the thread that calls RefreshModerationState.
    /// </summary>
    private static void StartModerationTask(Func<Task<Action>> run, bool showErrors = true)
    {
        if (moderationBusy) return;
        moderationBusy = true;
        // The generation captured here is compared after the await. A SignOutModeration in between
        // changes it, and the stale result, error message and busy reset are all dropped.
        int generation = moderationGeneration;
        // The task is started without being awaited; failures are turned into queued status
        // messages by Run.
        _ = Run();

        async Task Run()
        {
            try
            {
                Action apply = await run();
                if (moderationGeneration == generation) moderationUi.Enqueue(apply);
            }
            catch
            {
                if (showErrors && moderationGeneration == generation)
                    moderationUi.Enqueue(() => moderationStatus = "Anfrage nicht möglich.");
            }
            finally
            {
                // Busy is cleared through the queue, after the result Action queued before it, so
                // the UI never shows "not busy" with the old data.
                if (moderationGeneration == generation) moderationUi.Enqueue(() => moderationBusy = false);
            }
        }
    }
    /// <summary>
    /// Requests one page of online accounts through the moderation endpoint, sending search and
    /// offset as named JSON fields. A null deserialization result becomes an empty array.
    /// </summary>
    private static async Task<ModerationAccount[]> LoadModerationPage(string token, string query, int offset)
    {
        string data = await OnlineManager.SendGameModerationAsync(token, "admin_wm_online_players_page",
            new { search = query, offset });
        return JsonSerializer.Deserialize<ModerationAccount[]>(data) ?? Array.Empty<ModerationAccount>();
    }

    /// <summary>
    /// A result longer than ModerationPageSize means another page exists: moderationMore is set and
    /// the array is cut to ModerationPageSize entries. A result at or below that size is kept whole
    /// and sets moderationMore to false.
    /// </summary>
    private static void ApplyModerationPage(ModerationAccount[] result, string query, int offset)
    {
        moderationMore = result.Length > ModerationPageSize;
        moderationAccounts = result.Length <= ModerationPageSize ? result : result[..ModerationPageSize];
        moderationAppliedSearch = query;
        moderationOffset = offset;
        moderationLoaded = true;
        // The selection is cleared because it may refer to an account that is not in the new page.
        moderationSelection = null;
    }
}
