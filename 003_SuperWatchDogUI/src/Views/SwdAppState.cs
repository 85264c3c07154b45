/*
 * Keeps a string map of app state, filled from payload dictionaries, and turns selected entries
 * into localized text through I18nService. A missing key reads as "-", which both DisplayValue and
 * the service-health logic treat as the marker for an absent value.
 */
using System;
using System.Collections.Generic;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views
{
    internal sealed class SwdAppState
    {
        private readonly I18nService _i18n;
        private Dictionary<string, string> _state = new Dictionary<string, string>();
        public SwdAppState(I18nService i18n) { _i18n = i18n; }
        /// <summary>
        /// Assigning null resets the map to empty; any other dictionary is held as given, so later
        /// Set calls change that same instance.
        /// </summary>
        public Dictionary<string, string> Payload { get { return _state; } set { _state = value ?? new Dictionary<string, string>(); } }
        public string Value(string key) { return _state.GetValueOrDefault(key, "-"); }
        public void Set(string key, string value) { _state[key] = value; }
        public bool TrySetFromPayload(Dictionary<string, string> payload, string sourceKey, string targetKey)
        {
            if (!payload.TryGetValue(sourceKey, out var value))
                return false;
            _state[targetKey] = value;
            return true;
        }
        public string DisplayValue(string key)
        {
            var value = Value(key);
            // Looks up "State." plus the raw value and passes the raw value as the second
            // argument, for example "-" when the key is missing.
            return _i18n.GetString("State." + value, value);
        }
        /// <summary>
        /// serviceHealthText is written only when the health value is known. It is then overwritten
        /// with the unavailable text if the callback says a start is needed and no serviceAdvice is
        /// set. The callback also receives "-" when health is missing.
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
