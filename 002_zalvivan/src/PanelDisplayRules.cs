/*
 * Keeps the collapsed or expanded state of a fixed set of named panels in a dictionary. Validate
 * accepts only known keys, Collapsed reads a panel's state, and Collapse returns an updated copy
 * or null when nothing changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan
{
    public static class PanelDisplayRules
    {
        public static readonly string[] Keys = {"session", "dashboard", "silver", "harvest", "craft", "fame", "combat"};
        public static void Validate(Dictionary<string, bool> values)
        {
            // Since only the seven known keys are accepted, a valid dictionary has at most seven
            // entries.
            if (values == null || values.Count > Keys.Length || values.Keys.Any(k => !Keys.Contains(k))) throw new Exception("Options des panneaux invalides.");
        }
        public static bool Collapsed(Dictionary<string, bool> values, string key)
        {
            Validate(values);
            if (!Keys.Contains(key)) throw new Exception("Panneau inconnu.");
            bool value;
            // A panel without an entry counts as collapsed.
            return !values.TryGetValue(key, out value) || value;
        }
        public static Dictionary<string, bool> Collapse(Dictionary<string, bool> values, string key, bool collapsed)
        {
            // Null tells the caller there is nothing to store; otherwise the change goes into a
            // copy and the caller's dictionary is left untouched.
            if (Collapsed(values, key) == collapsed) return null;
            var next = new Dictionary<string, bool>(values);
            next[key] = collapsed;
            return next;
        }
    }
}
