/*
 * An in-game text editor for a module's YAML documents. Modules register YamlDocument entries,
 * each with a file path, a validation built from either a throwing check or an error-returning
 * check, and optional editability callbacks. A configuration-manager button marks the registry
 * open. While it is open, YamlEditorBehaviour's OnGUI draws the window, loads the selected
 * document's file into a text area and writes it back after validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    public sealed class YamlValidation
    {
        private readonly Func<string, string> _validate;

        /// <summary>
        /// Private, so a validation can only be built through the two factories. Both reduce to a
        /// function that returns null or an error message.
        /// </summary>
        private YamlValidation(Func<string, string> validate) { _validate = validate; }

        /// <summary>
        /// Valid unless the check throws; the exception message is the error.
        /// </summary>
        public static YamlValidation FromExceptional(Action<string> validate) => new YamlValidation(text =>
        {
            try
            {
                validate(text);
                return null;
            }
            catch (Exception exception)
            {
                // Example: a check that throws with the message "bad indent" yields the error text
                // "bad indent".
                return exception.Message;
            }
        });

        /// <summary>
        /// The check returns null when the text is valid, and the error otherwise.
        /// </summary>
        public static YamlValidation FromTryPattern(Func<string, string> validate) => new YamlValidation(validate);

        /// <summary>
        /// Null when valid, otherwise the error.
        /// </summary>
        public string Validate(string text) => _validate(text);
    }

    public sealed class YamlDocument
    {
        private readonly Func<bool> _isEditable;
        private readonly Func<string> _readOnlyReason;

        public YamlDocument(string id, string title, string path, YamlValidation validation, Func<bool> isEditable, Func<string> readOnlyReason)
        {
            Id = id;
            Title = title;
            Path = path;
            Validation = validation;
            _isEditable = isEditable;
            _readOnlyReason = readOnlyReason;
        }

        public string Id { get; }
        public string Title { get; }
        public string Path { get; }
        public YamlValidation Validation { get; }
        /// <summary>
        /// A document without a callback is always editable. The callback runs on every read, so
        /// editability can change while the window is open.
        /// </summary>
        public bool IsEditable => _isEditable == null || _isEditable();
        /// <summary>
        /// Falls back to a generic reason when there is no callback or the callback returns null.
        /// </summary>
        public string ReadOnlyReason => _readOnlyReason?.Invoke() ?? "this document cannot be edited now";
    }

    /// <summary>
    /// The module's editable YAML documents, and whether the editor window is open.
    /// </summary>
    public static class YamlEditorRegistry
    {
        private static readonly List<YamlDocument> _documents = new List<YamlDocument>();

        public static string ModGuid { get; private set; }
        public static string ModName { get; private set; }
        public static IReadOnlyList<YamlDocument> Documents => _documents;
        public static bool IsOpen { get; private set; }

        public static void Initialize(string modGuid, string modName)
        {
            ModGuid = modGuid;
            ModName = modName;
            // Also drops earlier registrations and closes the window, so it has to run before any
            // Register call.
            _documents.Clear();
            IsOpen = false;
        }

        public static void Register(YamlDocument document)
        {
            // Ids are unique: registering an id again replaces the older document, and the new one
            // goes to the end of the tab order.
            _documents.RemoveAll(existing => existing.Id == document.Id);
            _documents.Add(document);
        }

        /// <summary>
        /// Opening with no documents leaves the window closed, since OnGUI would have nothing to
        /// show.
        /// </summary>
        public static void Open() => IsOpen = _documents.Count > 0;

        public static void Close() => IsOpen = false;
    }

    /// <summary>
    /// A setting whose configuration-manager row is a button that opens the editor.
    /// </summary>
    public static class YamlEditorButton
    {
        public const string ButtonText = "Open YAML editor";

        public static void Bind(ConfigFile config, string section, string key)
        {
            // The bound string value is not read here; the entry exists to host the custom drawer.
            config.Bind(section, key, string.Empty, new ConfigDescription(
                "Opens the in-game editor for this mod's YAML rules.",
                null,
                new ConfigurationManagerAttributes { CustomDrawer = Draw }));
        }

        private static void Draw(ConfigEntryBase entry)
        {
            if (GUILayout.Button(ButtonText))
                YamlEditorRegistry.Open();
        }
    }

    /// <summary>
    /// The editor window. A tab per document; Save writes the text only when the document is
    /// editable and the text passes its validation, through a temporary file, so the module's file
    /// watcher reloads it.
    /// </summary>
    public sealed class YamlEditorBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Starting position and size. GUI.Window returns the dragged rectangle, and storing it
        /// keeps the window where the user moved it.
        /// </summary>
        private Rect _window = new Rect(40f, 40f, 760f, 560f);
        private YamlDocument _document;
        private string _text = string.Empty;
        private string _status = string.Empty;

        private void OnGUI()
        {
            // The selection is cleared while the window is closed, so the next opening reloads
            // from disk and unsaved text is lost.
            if (!YamlEditorRegistry.IsOpen || YamlEditorRegistry.Documents.Count == 0)
            {
                _document = null;
                return;
            }

            // Falls back to the first tab when nothing is selected or when the selected instance
            // has been replaced by Register or dropped by Initialize. Contains compares
            // references.
            if (_document == null || !YamlEditorRegistry.Documents.Contains(_document))
                Select(YamlEditorRegistry.Documents[0]);
            // The window id comes from the hash of the mod GUID, so it stays the same for this mod
            // from frame to frame.
            _window = GUI.Window(YamlEditorRegistry.ModGuid.GetHashCode(), _window, DrawWindow, YamlEditorRegistry.ModName + " rules");
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            // Iterates over a copy of the registry list.
            foreach (YamlDocument document in YamlEditorRegistry.Documents.ToList())
                if (GUILayout.Button(document.Title)) Select(document);
            GUILayout.EndHorizontal();

            // Editability is read once per frame, and the same value decides the label and the
            // Save button, so the two always agree.
            bool editable = _document.IsEditable;
            if (!editable) GUILayout.Label("Read only: " + _document.ReadOnlyReason + ".");
            _text = GUILayout.TextArea(_text);
            if (_status.Length > 0) GUILayout.Label(_status);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save")) Save(editable);
            // Reload reads the file again and discards unsaved edits.
            if (GUILayout.Button("Reload")) Select(_document);
            if (GUILayout.Button("Close")) YamlEditorRegistry.Close();
            GUILayout.EndHorizontal();
            GUI.DragWindow();
        }

        private void Select(YamlDocument document)
        {
            _document = document;
            // A missing file opens as empty text instead of throwing.
            _text = File.Exists(document.Path) ? File.ReadAllText(document.Path) : string.Empty;
            _status = string.Empty;
        }

        private void Save(bool editable)
        {
            if (!editable)
            {
                _status = "Not saved: " + _document.ReadOnlyReason + ".";
                return;
            }

            string error = _document.Validation.Validate(_text);
            if (error != null)
            {
                _status = "Not saved: " + error;
                return;
            }

            // The text is written to a .tmp file and then renamed over the target with overwrite,
            // so the file only ever changes to the complete new text.
            string temporary = _document.Path + ".tmp";
            File.WriteAllText(temporary, _text);
            File.Move(temporary, _document.Path, true);
            _status = "Saved " + System.IO.Path.GetFileName(_document.Path) + ".";
        }
    }
}
