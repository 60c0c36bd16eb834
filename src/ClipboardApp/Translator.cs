/*
 * Chooses between German and English for all user-facing text and turns German source strings into
 * English through a lookup table that is built on first use. The saved choice is a small text file
 * whose folder can be changed through Ordner. SelectedLanguage reads that file and SaveLanguage
 * writes or deletes it. ApplySavedLanguage and ApplyLanguage set the English flag, which Translate
 * and FormatText check on every call. The table is filled by reflection from every static field of
 * this class that holds an array of string pairs, so the pair arrays at the end take effect
 * without being referenced by name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace ClipboardApp;

/// <summary>
/// Deutsch und englisch. Wählbar beim ersten Start und später in den
/// Einstellungen. Alle Texte stehen im Programm als Deutsch; Englisch ergibt sich
/// daraus über eine Tabelle von Deutsch zu Englisch.
/// </summary>
public static class Translator
{
  /// <summary>
  /// SelectedLanguage returns only these three tokens, and SaveLanguage and ApplySavedLanguage
  /// compare against them with exact, case-sensitive equality. "auto" is never written to disk: it
  /// is represented by the language file being absent.
  /// </summary>
  public const string LanguageAuto = "auto", LanguageGerman = "de", LanguageEnglish = "en";

  /// <summary>
  /// Null until Translate first runs in English mode, then filled once and kept. The pair arrays
  /// are static readonly, so a built table never needs refreshing.
  /// </summary>
  private static Dictionary<string, string> translations;
  /// <summary>
  /// Starts false, so every text comes back in German until ApplySavedLanguage or ApplyLanguage has
  /// run.
  /// </summary>
  private static bool english;
  /// <summary>
  /// Defaults to a fixed subfolder of the current user's roaming ApplicationData folder. Only
  /// SaveLanguage creates it on disk; reading does not need it to exist.
  /// </summary>
  private static string folder = Path.Combine(
    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Clipstead");

  /// <summary>
  /// Translate reads this on every call. Only this class can change it, through ApplySavedLanguage
  /// and ApplyLanguage.
  /// </summary>
  public static bool Englisch
  {
    get => english;
    private set => english = value;
  }

  /// <summary>
  /// Recomputed from Ordner on every access, so assigning Ordner redirects all later reads, writes
  /// and deletes of the language file at once.
  /// </summary>
  private static string Datei => Path.Combine(Ordner, "sprache.txt");

  /// <summary>
  /// Any path is accepted here without checks. Set it before calling SelectedLanguage,
  /// ApplySavedLanguage or SaveLanguage if the file should live somewhere other than the default
  /// folder.
  /// </summary>
  public static string Ordner
  {
    get => folder;
    set => folder = value;
  }

  /// <summary>de, en oder auto (nach Windows).</summary>
  public static string SelectedLanguage
  {
    // Reads the file on every access; nothing is cached. Surrounding whitespace is trimmed, but
    // matching is case-sensitive, so "en" followed by a newline counts as English while "EN" falls
    // back to auto.
    get
    {
      try
      {
        // File.ReadAllText throws when the file or its folder is missing. After a save of "auto"
        // the file is deleted, so that path normally ends in the catch below.
        string ein = File.ReadAllText(Datei).Trim();
        if (ein == LanguageGerman || ein == LanguageEnglish) return ein;
      }
      catch { }
      // Reached for a missing or unreadable file and for any content other than exactly "de" or
      // "en" after trimming, for example a value SaveLanguage wrote that is neither token.
      return LanguageAuto;
    }
  }

  /// <summary>
  /// Turns the stored choice into the English flag. In auto mode it follows the Windows UI
  /// language. It does not write anything back, and it rereads the file each time it is called.
  /// </summary>
  public static void ApplySavedLanguage()
  {
    string ein = SelectedLanguage;
    // && binds tighter than ||, so this reads as "en", or "auto" and a UI culture that is not
    // German. Example: a missing file with fr-FR gives "fr", which is not "de", so English; de-AT
    // gives "de", so German. A file containing "de" gives German whatever the culture. The culture
    // comparison ignores case.
    Englisch = ein == LanguageEnglish || ein == LanguageAuto && !CultureInfo.CurrentUICulture
      .TwoLetterISOLanguageName.Equals(LanguageGerman, System.StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Ohne Datei.</summary>
  public static void ApplyLanguage(string wahl) => Englisch = wahl == LanguageEnglish;

  /// <summary>
  /// Persists a choice without changing the current flag; a caller needs ApplyLanguage or
  /// ApplySavedLanguage for it to take effect. Any value other than "auto" is written unchanged,
  /// but SelectedLanguage later reads back only "de" or "en", so anything else behaves as auto.
  /// </summary>
  public static void SaveLanguage(string wahl)
  {
    // Only I/O and access errors are swallowed. A failed save leaves the previous file, and so the
    // previous choice, in place without telling the caller. Other exception types propagate.
    try
    {
      // Creating the folder first matters for both branches. WriteAllText needs the folder to
      // exist, and File.Delete throws for a missing folder, whereas it is silent for a missing
      // file inside an existing one.
      Directory.CreateDirectory(Ordner);
      // Deleting the file instead of writing "auto" makes auto the state that SelectedLanguage's
      // fallback already produces.
      if (wahl == LanguageAuto) File.Delete(Datei);
      else File.WriteAllText(Datei, wahl);
    }
    catch (IOException) { }
    catch (System.UnauthorizedAccessException) { }
  }

  /// <summary>
  /// Returns its input unchanged in German mode, and in that mode never builds the table. In
  /// English mode, text without an entry is also returned in German, so a missing pair shows up as
  /// untranslated text rather than an error.
  /// </summary>
  public static string Translate(string deutsch)
  {
    if (!Englisch) return deutsch;
    // The table is built on the first English lookup. Switching back to German afterwards keeps
    // the table but bypasses it.
    translations ??= BuildTranslations();
    // Lookup is on the whole string with ordinal comparison. "Beenden" gives "Exit", while
    // "Beenden " with a trailing space, or "beenden", comes back unchanged.
    return translations.TryGetValue(deutsch, out string en) ? en : deutsch;
  }

  /// <summary>
  /// Translation happens before formatting, so the lookup key is the German template with its
  /// placeholders, not the filled-in text. Example: in English, ("vor {0} min", 5) finds "{0} min
  /// ago" and yields "5 min ago". Numbers and dates are formatted with CurrentCulture, not with the
  /// chosen language, so "{0:N0} Einträge" with 1234 gives "1,234 items" under en-US and "1.234
  /// items" under de-DE.
  /// </summary>
  public static string FormatText(string deutsch, params object[] werte)
    => string.Format(CultureInfo.CurrentCulture, Translate(deutsch), werte);

  /// <summary>Jedes Feld mit Textpaaren landet im Wörterbuch.</summary>
  private static Dictionary<string, string> BuildTranslations()
  {
    // Ordinal keys match the lookup in Translate exactly: case, umlauts and typographic characters
    // such as "…" or "–" must be identical in caller and table.
    var nach = new Dictionary<string, string>(System.StringComparer.Ordinal);
    // NonPublic is needed because all the pair arrays are private. The scan also returns the
    // language constants, the table field, the flag and the folder field, and the type test below
    // skips each of these.
    foreach (FieldInfo feld in typeof(Translator).GetFields(
        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
    {
      // Only fields whose current value is a (string, string)[] pass. A new array of pairs added
      // anywhere in this class is picked up automatically; a field of any other type or a null
      // value is ignored.
      if (feld.GetValue(null) is not (string, string)[] paare) continue;
      // Assignment rather than Add, so repeated German keys do not throw and the last pair seen
      // wins. Repeats with identical English text are harmless. For a key whose English text
      // differs between arrays, the result depends on the order in which reflection returns the
      // fields.
      foreach ((string von, string zu) in paare) nach[von] = zu;
    }
    return nach;
  }

  /// <summary>
  /// General texts for the tray, history bar, lock screen, password dialogs and licensing. Each
  /// pair is German key then English text. Because FormatText formats the English text with the
  /// caller's arguments, the English side uses the same placeholder indices as the German side.
  /// Some entries are themselves date format patterns, such as "dd.MM.yyyy" to "MM/dd/yyyy", or a
  /// file dialog filter whose pipe-separated layout is kept in both languages.
  /// </summary>
  private static readonly (string, string)[] MainTexts =
  {
    ("Clipstead DEMO", "Clipstead (free)"),
    ("Clipstead läuft", "Clipstead is running"),
    ("{0} öffnet den Verlauf, {1} macht ein Bildschirmfoto.", "{0} opens the history, {1} takes a screenshot."),
    ("Der Ordner lässt sich nicht beschreiben: {0}", "Cannot write to the folder: {0}"),
    ("Clipstead – gesperrt", "Clipstead – locked"), ("Leiste öffnen", "Open history bar"),
    ("Bildschirmfoto", "Screenshot"), ("Bildschirmfoto nach 3 Sekunden", "Screenshot after 3 seconds"),
    ("Frühere Bildschirmfotos zeigen", "Show previous screenshots"),
    ("Ganzer Bildschirm in die Zwischenablage", "Full screen to clipboard"),
    ("Direkt einfügen: zuletzt kopiert", "Paste directly: last copied"),
    ("Direkt einfügen: {0}. Eintrag", "Paste directly: item {0}"),
    ("Bildschirmfoto kopiert", "Screenshot copied"), ("{0} × {1} liegt in der Zwischenablage.", "{0} × {1} is on the clipboard."),
    ("Farbe kopiert", "Color copied"), ("PNG-Bild|*.png|JPG-Bild|*.jpg", "PNG image|*.png|JPG image|*.jpg"),
    ("Bildschirmfoto gespeichert", "Screenshot saved"), ("Speichern fehlgeschlagen", "Saving failed"),
    ("Verlauf öffnen", "Open history"), ("Bildschirmfoto in 3 Sekunden", "Screenshot in 3 seconds"),
    ("Mitschreiben pausieren", "Pause recording"), ("Jetzt sperren", "Lock now"),
    ("Update installieren (Neustart)", "Install update (restart)"), ("Update auf {0} installieren (Neustart)", "Install update to {0} (restart)"),
    ("Update bereit", "Update ready"), ("Version {0} ist geladen. Hier klicken, um neu zu starten.", "Version {0} has been downloaded. Click here to restart."),
    ("Einstellungen", "Settings"), ("Beenden", "Exit"), ("Farbwähler", "Color picker"),
    ("Bild {0} × {1}", "Image {0} × {1}"), ("Angeheftet · {0}", "Pinned · {0}"),
    ("vor {0} s", "{0} s ago"), ("vor {0} min", "{0} min ago"), ("vor {0} h", "{0} h ago"), ("vor {0} Tg.", "{0} d ago"),
    ("dd.MM.yyyy", "MM/dd/yyyy"), ("dd.MM.yyyy HH:mm", "MM/dd/yyyy HH:mm"),
    ("Nur in Clipstead Plus", "Only in Clipstead Plus"),
    ("Suchen … einfach lostippen", "Search … just start typing"), ("Leiste festpinnen", "Keep history bar open"),
    ("Alle", "All"), ("Text", "Text"), ("Bilder", "Images"), ("Dateien", "Files"), ("Angeheftet", "Pinned"),
    ("Enter einfügen · Umschalt+Enter als Text", "Enter to paste · Shift+Enter as text"),
    ("Festgepinnt · Enter einfügen", "Kept open · Enter to paste"),
    ("Noch nichts kopiert.", "Nothing copied yet."), ("Nichts gefunden.", "Nothing found."),
    ("{0:N0} Einträge", "{0:N0} items"), ("Nur in Clipstead Plus · Einstellungen → Über", "Only in Clipstead Plus · Settings → About"),
    ("Ziehen ändert die Größe", "Drag to resize"), ("{0} Datei(en)", "{0} file(s)"),
    ("{0:N0} Zeichen", "{0:N0} characters"), ("Einfügen", "Paste"), ("Als Text", "As text"),
    ("Anheften", "Pin"), ("Lösen", "Unpin"), ("Bearbeiten", "Edit"), ("Löschen", "Delete"),
    ("Clipstead entsperren", "Unlock Clipstead"), ("Schließen", "Close"),
    ("Verlauf gesperrt", "History locked"), ("Kennwort eingeben, um den Verlauf zu öffnen.", "Enter your password to open the history."),
    ("Kennwort", "Password"), ("Kennwort wiederholen", "Repeat password"), ("Entsperren", "Unlock"),
    ("Neues Kennwort (mindestens {0} Zeichen)", "New password (at least {0} characters)"),
    ("Verlauf einrichten", "Set up history"), ("Kennwort ändern", "Change password"),
    ("Alles, was Sie kopieren, wird mit diesem Kennwort verschlüsselt. Ohne Kennwort kommt niemand an die Daten, auch Sie nicht. Bitte merken Sie es sich gut.", "Everything you copy is encrypted with this password. Without it, nobody can access the data – not even you. Keep it somewhere safe."),
    ("Der Verlauf wird mit dem neuen Kennwort neu verschlüsselt.", "The history will be re-encrypted with the new password."),
    ("Einrichten", "Set up"), ("Ändern", "Change"),
    ("Noch {0} Zeichen", "{0} more characters"), ("Schwach – länger machen oder Zahlen und Zeichen mischen", "Weak – make it longer or mix in numbers and symbols"),
    ("Mittel", "Medium"), ("Stark", "Strong"), ("Sehr stark", "Very strong"),
    ("Das Kennwort braucht mindestens {0} Zeichen.", "The password needs at least {0} characters."),
    ("Das Kennwort ist zu leicht zu erraten.", "The password is too easy to guess."),
    ("Die beiden Eingaben stimmen nicht überein.", "The two entries don't match."),
    ("Einen Moment …", "One moment …"), ("Das Kennwort stimmt nicht.", "Incorrect password."),
    ("Das ist leider nicht gelungen: {0}", "Unfortunately that didn't work: {0}"),
    ("Eintrag bearbeiten", "Edit item"), ("Abbrechen", "Cancel"), ("Speichern", "Save"),
    ("Verlauf ist gesperrt.", "History is locked."),
    ("Bitte den vollständigen Schlüssel eingeben.", "Please enter the complete key."),
    ("Der Lizenzserver ist gerade nicht erreichbar. Bitte später erneut versuchen.", "The license server can't be reached right now. Please try again later."),
    ("Freischalten fehlgeschlagen.", "Activation failed."),
    ("Die Antwort des Servers ist ungültig.", "The server response is invalid."),
  };

  /// <summary>
  /// Texts for the settings window, including validation messages and the license notices. A format
  /// specifier may differ between the two sides as long as the index does: one entry formats {0} as
  /// dd.MM.yyyy in German and as yyyy-MM-dd in English. "Einträge" here and "{0:N0} Einträge" in
  /// MainTexts are separate keys, because lookup never replaces parts of a string.
  /// </summary>
  private static readonly (string, string)[] SettingsTexts =
  {
    ("Clipstead – Einstellungen", "Clipstead – Settings"), ("Einstellungen", "Settings"),
    ("Sprache", "Language"), ("automatisch", "automatic"),
    ("Schließen (Esc)", "Close (Esc)"),
    ("Abbrechen", "Cancel"), ("Speichern", "Save"), ("Übersicht", "Overview"),
    ("Verlauf", "History"), ("Bildschirmfoto", "Screenshot"),
    ("Aussehen", "Appearance"), ("Tastenkürzel", "Keyboard shortcuts"), ("Über", "About"),
    ("Ein verschlüsselter Zwischenablage-Verlauf mit Bildschirmfoto-Werkzeug.",
      "An encrypted clipboard history with a screenshot tool."),
    ("Lizenz", "License"),
    ("Clipstead Plus ist freigeschaltet. Die Freischaltung erneuert sich automatisch, solange dieser PC gelegentlich online ist (aktuell bis {0:dd.MM.yyyy}).",
      "Clipstead Plus is activated. Activation renews automatically as long as this PC is online from time to time (currently until {0:yyyy-MM-dd})."),
    ("Kostenlose Fassung: Der ganze Verlauf wird gespeichert, einfügen lassen sich die neuesten {0}. Markieren im Bildschirmfoto gibt es nur in Plus.",
      "Free version: the whole history is saved, but only the newest {0} can be pasted. Annotating screenshots is only available in Plus."),
    ("Freischalten", "Activate"), ("Wird geprüft …", "Checking …"),
    ("Kaufen", "Buy"), ("Schlüssel", "License key"),
    ("Sie erhalten ihn nach dem Kauf per E-Mail (Format CLST-XXXXX-…).", "You receive it by email after purchase (format CLST-XXXXX-…)."),
    ("Verwendete Open-Source-Software", "Open-source software used"),
    ("Clipstead nutzt folgende quelloffene Bausteine. Die vollständigen Bedingungen stehen darunter.",
      "Clipstead uses the following open-source components. The full terms are listed below."),
    ("• SQLite — gemeinfrei (Public Domain).", "• SQLite — public domain."),
    ("• SQLCipher Community Edition — © 2008–2024 ZETETIC, LLC. BSD-artige Lizenz.", "• SQLCipher Community Edition — © 2008–2024 ZETETIC, LLC. BSD-style license."),
    ("• SQLitePCLRaw — © 2014–2024 SourceGear, LLC. Apache-Lizenz 2.0.", "• SQLitePCLRaw — © 2014–2024 SourceGear, LLC. Apache License 2.0."),
    ("• Microsoft.Data.Sqlite und .NET — © .NET Foundation und Mitwirkende. MIT-Lizenz.", "• Microsoft.Data.Sqlite and .NET — © .NET Foundation and contributors. MIT License."),
    ("• Konscious.Security.Cryptography.Argon2 — © Keef Aragon. MIT-Lizenz.", "• Konscious.Security.Cryptography.Argon2 — © Keef Aragon. MIT License."),
    ("MIT-Lizenz (Microsoft.Data.Sqlite, .NET, Konscious Argon2)", "MIT License (Microsoft.Data.Sqlite, .NET, Konscious Argon2)"),
    ("Apache-Lizenz 2.0 (SQLitePCLRaw)", "Apache License 2.0 (SQLitePCLRaw)"),
    ("Lizenziert unter der Apache-Lizenz, Version 2.0 (die „Lizenz\"). Eine vollständige Kopie der Lizenz: {0} . Sofern nicht gesetzlich vorgeschrieben oder schriftlich vereinbart, wird die Software „wie besehen\", ohne Gewährleistung oder Bedingungen jeglicher Art, bereitgestellt.",
      "Licensed under the Apache License, Version 2.0 (the \"License\"). You may obtain a copy of the License at {0} . Unless required by applicable law or agreed to in writing, software distributed under the License is distributed on an \"AS IS\" BASIS, WITHOUT WARRANTIES OR CONDITIONS OF ANY KIND, either express or implied."),
    ("SQLCipher (BSD-artig)", "SQLCipher (BSD-style)"),
    ("Copyright © 2008–2024 ZETETIC LLC. Alle Rechte vorbehalten. Weitergabe und Verwendung in Quell- und Binärform, mit oder ohne Veränderung, sind gestattet, sofern der obige Copyright-Hinweis, diese Liste der Bedingungen und der folgende Haftungsausschluss erhalten bleiben. Diese Software enthält SQLite (gemeinfrei). DIE SOFTWARE WIRD OHNE JEDE GEWÄHRLEISTUNG BEREITGESTELLT.",
      "Copyright © 2008–2024 ZETETIC LLC. All rights reserved. Redistribution and use in source and binary forms, with or without modification, are permitted provided that the above copyright notice, this list of conditions and the following disclaimer are retained. This software includes SQLite (public domain). THE SOFTWARE IS PROVIDED WITHOUT ANY WARRANTY."),
    ("Wichtigste Tastenkürzel", "Main keyboard shortcuts"),
    ("Allgemein", "General"), ("Aufbewahren", "Retention"), ("Leiste", "History bar"),
    ("Sicherheit", "Security"), ("Datei", "File"), ("Aufnehmen", "Capture"),
    ("Verhalten", "Behavior"), ("Farben zum Zeichnen", "Drawing colors"),
    ("Werkzeuge (Startwerte, das Mausrad ändert sie beim Zeichnen)", "Tools (default values, the mouse wheel changes them while drawing)"),
    ("Sichtbare Knöpfe", "Visible buttons"),
    ("Überall in Windows", "Anywhere in Windows"), ("Im Bildschirmfoto-Modus", "In screenshot mode"),
    ("{0} bis {1}", "{0} to {1}"), ("Alle Tastenkürzel", "All shortcuts"),
    ("Feld anklicken, neue Kombination drücken", "Click a field, then press the new key combination"),
    ("Von einem anderen Programm belegt: {0}", "Used by another program: {0}"),
    ("Esc im Feld löscht das Kürzel.", "Esc in a field clears the shortcut."),
    ("Anhören", "Preview"), ("Klickton beim Speichern", "Click sound when saving"),
    ("Kurzer Ton, sobald etwas Kopiertes, eine Farbe oder ein Bildschirmfoto gespeichert ist.", "A short sound whenever something copied, a color or a screenshot is saved."),
    ("Windows-Einstellungen öffnen", "Open Windows Settings"), ("Mit Windows starten", "Start with Windows"),
    ("Ist eingeschaltet. Ändern unter Windows-Einstellungen → Apps → Autostart.", "Turned on. Change it in Windows Settings → Apps → Startup."),
    ("Gilt nur für diesen PC.", "Applies to this PC only."),
    ("Immer", "Forever"), ("Tage", "Days"), ("Anzahl", "Count"),
    ("Verlauf behalten", "Keep history"), ("Einträge", "items"),
    ("Nichts wird automatisch gelöscht.", "Nothing is deleted automatically."),
    ("Ältere Einträge werden gelöscht. Angeheftete bleiben immer.", "Older items are deleted. Pinned items are always kept."),
    ("Nur die neuesten Einträge bleiben. Angeheftete bleiben immer.", "Only the newest items are kept. Pinned items are always kept."),
    ("Verlauf behalten: bitte eine Zahl ab 1 eintragen.", "Keep history: please enter a number of 1 or more."),
    ("Bilder früher löschen", "Delete images sooner"),
    ("Bilder brauchen am meisten Platz. Ältere Bilder werden gelöscht, für Texte gilt weiter die Einstellung oben. Angeheftete Einträge bleiben erhalten.",
      "Images take up the most space. Older images are deleted, text still follows the setting above. Pinned items are kept."),
    ("Bilder behalten: bitte eine Zahl ab 1 eintragen.", "Keep images: please enter a number of 1 or more."),
    ("Rand rechts", "Right edge"), ("Rand links", "Left edge"),
    ("Rand oben", "Top edge"), ("Rand unten", "Bottom edge"),
    ("Am Mauszeiger", "At mouse pointer"), ("Feste Stelle", "Fixed position"),
    ("Wo die Leiste erscheint", "Where the history bar appears"),
    ("Die Vorschau klappt immer zur freien Seite auf.", "The preview always opens toward the free side."),
    ("Breite oben und unten", "Width at top and bottom"), ("In Pixeln, die Leiste steht mittig. 0 = ganze Bildschirmbreite.", "In pixels, the bar is centered. 0 = full screen width."),
    ("Höhe links und rechts", "Height at left and right"), ("In Pixeln, die Leiste steht mittig. 0 = ganze Bildschirmhöhe.", "In pixels, the bar is centered. 0 = full screen height."),
    ("Breite am Mauszeiger und an fester Stelle", "Width at mouse pointer and fixed position"), ("In Pixeln. 0 = Standard.", "In pixels. 0 = default."),
    ("Höhe am Mauszeiger und an fester Stelle", "Height at mouse pointer and fixed position"), ("In Pixeln. 0 = Standard. Tipp: Am Rand der Leiste ziehen geht auch.", "In pixels. 0 = default. Tip: you can also drag the edge of the bar."),
    ("Leiste: bitte 0 bis 20000 Pixel eintragen.", "History bar: please enter 0 to 20000 pixels."),
    ("Leiste: Der Wert ist zu klein für eine brauchbare Leiste.", "History bar: the value is too small for a usable bar."),
    ("Sperren, wenn Windows gesperrt wird", "Lock when Windows is locked"),
    ("Danach ist das Kennwort erneut nötig. Was Sie währenddessen kopieren, wird nachgetragen (bis zu 200 Einträge).",
      "The password is then required again. Anything you copy in the meantime is added afterwards (up to 200 items)."),
    ("Sperren nach Ruhezeit", "Lock after inactivity"), ("Ohne Maus- und Tastatureingabe. 0 = nie.", "Without mouse or keyboard input. 0 = never."),
    ("Min.", "min"), ("Ruhezeit: bitte 0 bis 1440 Minuten eintragen.", "Inactivity: please enter 0 to 1440 minutes."),
    ("Kennwort ändern", "Change password"), ("Kennwort geändert.", "Password changed."),
    ("Kennwort", "Password"), ("Der ganze Verlauf wird dabei neu verschlüsselt.", "The entire history is re-encrypted."),
    ("Im Explorer zeigen", "Show in Explorer"), ("Datei verkleinern", "Compact file"),
    ("Datei verkleinert: {0:0.0} MB → {1:0.0} MB", "File compacted: {0:0.0} MB → {1:0.0} MB"),
    ("Datei prüfen", "Check file"), ("Datei geprüft: unversehrt.", "File checked: no errors."),
    ("Die Datei ist beschädigt. Bitte stellen Sie, falls vorhanden, eine Sicherung wieder her.", "The file is damaged. Please restore a backup if you have one."),
    ("Ort ändern …", "Change location …"),
    ("Ordner für die Verlaufsdatei wählen", "Choose a folder for the history file"),
    ("Verlaufsdatei", "History file"), ("Die Datei lässt sich in einen anderen Ordner, auf ein anderes Laufwerk oder ein Netzlaufwerk legen. Liegt dort schon eine Verlaufsdatei, wird sie verwendet. So können mehrere PCs denselben Verlauf nutzen.", "The file can be placed in another folder, on another drive or on a network drive. If a history file already exists there, it is used, so several PCs can share one history."),
    ("Ändern", "Change"), ("Druck-Taste übernehmen", "Take over Print Screen key"),
    ("Windows gibt die Druck-Taste erst nach dem Neuanmelden frei.", "Windows releases the Print Screen key only after you sign in again."),
    ("Die Druck-Taste ist jetzt Clipstead zugewiesen.", "The Print Screen key is now assigned to Clipstead."),
    ("Windows belegt die Druck-Taste", "Windows is using the Print Screen key"),
    ("Sie öffnet gerade das Windows-Ausschneidewerkzeug.", "It currently opens the Windows Snipping Tool."),
    ("Öffnen", "Open"),
    ("Speicherordner", "Save folder"), ("Ohne Nachfrage speichern", "Save without asking"),
    ("Aus: Beim Speichern wird jedes Mal nach Ort und Namen gefragt.", "Off: asks for location and name every time you save."),
    ("Dateiformat", "File format"), ("PNG ist verlustfrei, JPG ist kleiner.", "PNG is lossless, JPG is smaller."),
    ("JPG-Qualität", "JPG quality"), ("Beispiel: {0}", "Example: {0}"),
    ("Datum", "Date"), ("Uhrzeit", "Time"), ("Jahr", "Year"), ("Monat", "Month"), ("Tag", "Day"),
    ("Stunde", "Hour"), ("Minute", "Minute"), ("Sekunde", "Second"), ("Monatsname", "Month name"),
    ("Wochentag", "Weekday"), ("Dateiname", "File name"),
    ("Bausteine werden beim Speichern durch Datum und Uhrzeit ersetzt.", "Placeholders are replaced with the date and time when saving."),
    ("Rahmen, Rechtecke und Kreise nummerieren", "Number frames, rectangles and circles"),
    ("Jede Form bekommt links oben eine fortlaufende Zahl (1, 2, 3 …), passend zur Nummerierung.", "Each shape gets a sequential number at the top left (1, 2, 3 …), matching the numbering tool."),
    ("Klick ohne Ziehen kopiert die Farbe", "Click without dragging copies the color"),
    ("Der Farbcode unter dem Mauszeiger (z. B. #3B6CF6) landet in der Zwischenablage. Ziehen wählt einen Ausschnitt.", "The color code under the mouse pointer (e.g. #3B6CF6) is copied to the clipboard. Dragging selects an area."),
    ("In den Verlauf aufnehmen", "Add to history"), ("Jedes Bildschirmfoto landet auch in der Zwischenablage-Liste.", "Every screenshot is also added to the clipboard history."),
    ("Nach dem Kopieren auch speichern", "Also save after copying"),
    ("Nach dem Speichern den Dateipfad kopieren", "Copy the file path after saving"),
    ("Doppelklick in die Auswahl kopiert", "Double-click in the selection copies"),
    ("Meldung nach Kopieren und Speichern", "Notify after copying and saving"),
    ("Meldung bei Abbruch", "Notify when canceled"),
    ("Hilfe beim Start zeigen", "Show help at start"), ("Die Übersicht der Tasten, solange nichts ausgewählt ist.", "The key overview, as long as nothing is selected."),
    ("Lupe beim Auswählen", "Magnifier while selecting"), ("Vergrößert die Umgebung des Mauszeigers für pixelgenaues Arbeiten.", "Magnifies the area around the mouse pointer for pixel-precise work."),
    ("Knopf für die Seitenleiste", "Side panel button"), ("Kleiner Griff am linken Bildschirmrand.", "Small handle at the left edge of the screen."),
    ("Angeheftete Bilder weich vergrößern", "Smooth scaling for pinned images"),
    ("JPG-Qualität: bitte 1 bis 100 eintragen.", "JPG quality: please enter 1 to 100."),
    ("Der Speicherordner ist ungültig.", "The save folder is invalid."),
    ("Hauptfarbe", "Main color"), ("Knöpfe und Auswahlrahmen", "Buttons and selection frame"),
    ("Kontrastfarbe", "Contrast color"), ("Aktives Werkzeug und Beschriftungen", "Active tool and labels"),
    ("Abdunkeln außerhalb der Auswahl", "Dim outside the selection"), ("0 = gar nicht, 255 = schwarz", "0 = not at all, 255 = black"),
    ("Farbrad (Rechtsklick)", "Color wheel (right-click)"), ("Farben mit Komma getrennt, z. B. #FF0000. Die erste liegt rechts vom Mauszeiger.", "Colors separated by commas, e.g. #FF0000. The first one is to the right of the mouse pointer."),
    ("Große Palette", "Large palette"), ("16 statt 9 Farben", "16 instead of 9 colors"),
    ("Strichstärke", "Stroke width"), ("Stift, Linie, Pfeil, Rahmen, Kreis", "Pen, line, arrow, frame, circle"),
    ("Schriftgröße", "Font size"), ("Größe der Nummerierung", "Numbering size"),
    ("Rand um die Nummerierung", "Outline around numbers"), ("Heller oder dunkler Ring für bessere Lesbarkeit", "Light or dark ring for better readability"),
    ("Verpixeln: Blockgröße", "Pixelate: block size"), ("Eckenradius beim Rechteck", "Rectangle corner radius"),
    ("Breite des Textmarkers", "Highlighter width"),
    ("Farbe bitte als #RRGGBB eintragen.", "Please enter the color as #RRGGBB."), ("Abdunkeln: bitte 0 bis 255 eintragen.", "Dim: please enter 0 to 255."),
    ("Farbrad: eine Farbe ist ungültig.", "Color wheel: one color is invalid."), ("Werkzeuge: ein Wert liegt außerhalb des erlaubten Bereichs.", "Tools: a value is out of range."),
    ("Taste drücken …", "Press a key …"), ("Feld anklicken und die neue Kombination drücken. Esc im Feld löscht das Kürzel.", "Click a field and press the new key combination. Esc in a field clears the shortcut."),
    ("Zurücksetzen", "Reset"), ("„{0}“ ist doppelt vergeben.", "\"{0}\" is assigned twice."),
    ("Alle zurücksetzen", "Reset all"), ("Eine einzelne Buchstaben- oder Zifferntaste würde beim Tippen stören. Bitte mit Strg, Alt oder Umschalt kombinieren.", "A single letter or number key would interfere with typing. Please combine it with Ctrl, Alt or Shift."),
  };

  /// <summary>
  /// Labels for the screenshot tools, toolbar tooltips, key names and on-screen hints. Since only
  /// whole strings are matched, every combined label needs its own pair even when its parts already
  /// have one: "Strg" maps to "Ctrl", and "Strg + S" is listed separately as "Ctrl + S".
  /// </summary>
  private static readonly (string, string)[] ScreenshotTexts =
  {
    ("Stift", "Pen"), ("Linie", "Line"), ("Pfeil", "Arrow"), ("Rahmen", "Frame"), ("Rechteck (gefüllt)", "Filled rectangle"), ("Kreis", "Circle"), ("Textmarker", "Highlighter"),
    ("Text", "Text"), ("Verpixeln", "Pixelate"), ("Nummerierung", "Numbering"), ("Farben umkehren", "Invert colors"), ("Auswahl verschieben", "Move selection"), ("Rückgängig", "Undo"), ("Wiederholen", "Redo"), ("Kopieren", "Copy"),
    ("Speichern", "Save"), ("Schließen", "Close"), ("Öffnen mit …", "Open with…"), ("Auf dem Bildschirm anheften", "Pin to screen"), ("Anheften", "Pin"), ("Strich dicker", "Thicker stroke"), ("Strich dünner", "Thinner stroke"),
    ("Übernehmen", "Accept"), ("Übernehmen (kopieren und schließen)", "Accept (copy and close)"), ("Abbrechen", "Cancel"), ("Werkzeug abschließen", "Finish tool"),
    ("Alles auswählen", "Select all"), ("Seitenleiste ein/aus", "Toggle side panel"), ("Farbe vom Bildschirm nehmen", "Pick color from screen"),
    ("Auswahl nach oben", "Move selection up"), ("Auswahl nach unten", "Move selection down"), ("Auswahl nach links", "Move selection left"), ("Auswahl nach rechts", "Move selection right"),
    ("Auswahl oben vergrößern", "Extend selection up"), ("Auswahl unten vergrößern", "Extend selection down"), ("Auswahl links vergrößern", "Extend selection left"), ("Auswahl rechts vergrößern", "Extend selection right"),
    ("Auswahl symmetrisch höher", "Selection taller (symmetric)"), ("Auswahl symmetrisch flacher", "Selection shorter (symmetric)"), ("Auswahl symmetrisch schmaler", "Selection narrower (symmetric)"), ("Auswahl symmetrisch breiter", "Selection wider (symmetric)"),
    ("Bildschirmfoto", "Screenshot"), ("Strg", "Ctrl"), ("Umschalt", "Shift"), ("Leertaste", "Space"), ("Rücktaste", "Backspace"), ("Druck", "Print Screen"), ("Entf", "Del"), ("Einfg", "Ins"), ("Rollen", "Scroll Lock"), ("Num", "Num"),
    ("Maus ziehen", "Drag mouse"), ("Ausschnitt wählen", "Select area"), ("Klick", "Click"), ("Farbcode kopieren", "Copy color code"), ("Seitenleiste", "Side panel"),
    ("Rechtsklick", "Right-click"), ("Farbe wählen", "Choose color"), ("Mausrad", "Mouse wheel"), ("Strichstärke", "Stroke width"),
    ("Pfeiltasten", "Arrow keys"), ("Auswahl verschieben (mit Umschalt: Größe)", "Move selection (with Shift: resize)"),
    ("Kopieren und schließen", "Copy and close"), ("Strg + S", "Ctrl + S"), ("Strg + C", "Ctrl + C"), ("Strg + Z", "Ctrl + Z"), ("Letzten Schritt zurück, danach abbrechen", "Undo last step, then cancel"),
    ("Ziehen: Ausschnitt   ·   Klick: Farbcode   ·   Rechtsklick: Farbe   ·   Esc: Abbrechen   ·   F1: alle Tasten", "Drag: area   ·   Click: color code   ·   Right-click: color   ·   Esc: cancel   ·   F1: all keys"),
    ("Bildschirmfoto – alle Tasten (F1 schließt)", "Screenshot – all keys (F1 closes)"),
    ("Schriftgröße {0}", "Font size {0}"), ("Markerbreite {0}", "Highlighter width {0}"), ("Größe {0}", "Size {0}"), ("Pixelgröße {0}", "Pixel size {0}"),
    ("Eckenradius {0}", "Corner radius {0}"), ("Strichstärke {0}", "Stroke width {0}"), ("Letzter Schritt entfernt", "Last step removed"), ("Farbe {0}", "Color {0}"),
    ("Nur in Clipstead Plus", "Clipstead Plus only"), ("Seitenleiste (Leertaste)", "Side panel (Space)"), ("Formen nummerieren", "Number shapes"),
    ("an", "on"), ("aus", "off"), ("Formen werden nummeriert", "Shapes are numbered"), ("Formen werden nicht nummeriert", "Shapes are not numbered"),
    ("Kein Werkzeug", "No tool"), ("Farbe", "Color"),
    ("Farbe vom Bildschirm nehmen (G)", "Pick color from screen (G)"), ("Maus auf die Farbe und G drücken", "Point at the color and press G"), ("Erst einen Ausschnitt wählen", "Select an area first"),
    ("Bildschirmfoto abgebrochen", "Screenshot canceled"), ("Angeheftet", "Pinned"),
  };
}
