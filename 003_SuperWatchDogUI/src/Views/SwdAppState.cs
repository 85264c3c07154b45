using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Drawing.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Pen = System.Windows.Media.Pen;
using SelectionMode = System.Windows.Controls.SelectionMode;
using Path = System.IO.Path;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views
{
    internal sealed class SwdAppState
    {
        private readonly I18nService _i18n;
        private Dictionary<string, string> _state = new Dictionary<string, string>();
        public SwdAppState(I18nService i18n) { _i18n = i18n; }
        /// <summary>
        /// Assigning null gives an empty dictionary, so Value and Set never see a null map.
        /// </summary>
        public Dictionary<string, string> Payload { get { return _state; } set { _state = value ?? new Dictionary<string, string>(); } }
        /// <summary>
        /// A missing key reads as "-", and the methods below treat "-" as meaning "no value".
        /// </summary>
        public string Value(string key) { return _state.GetValueOrDefault<string, string>(key, "-"); }
        public void Set(string key, string value) { _state[key] = value; }
        public bool TrySetFromPayload(Dictionary<string, string> payload, string sourceKey, string targetKey)
        {
            string value;
            if (!payload.TryGetValue(sourceKey, out value))
                return false;
            _state[targetKey] = value;
            return true;
        }
        public string DisplayValue(string key)
        {
            var value = Value(key);
            // The state value itself is the fallback text if no "State." translation exists.
            return _i18n.GetString("State." + value, value);
        }
        /// <summary>
        /// Returns whether the service must be started. The health text is replaced by the
        /// "unavailable" text only when a start is needed and no serviceAdvice was given.
        /// </summary>
        public bool ApplyLocalizedStateText(Func<string, bool> isServiceStartRequired)
        {
            var health = Value("serviceHealth");
            if (health != "-")
                _state["serviceHealthText"] = _i18n.GetString("Service.Health." + health, health);
            var needsStart = isServiceStartRequired(health);
            if (needsStart && Value("serviceAdvice") == "-")
                _state["serviceHealthText"] = _i18n.GetString("Service.Health.Unavailable", "保护引擎不可用");
            return needsStart;
        }
    }
}
