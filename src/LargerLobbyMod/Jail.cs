/*
 * Keeps a saved list of jailed players and a configured jail spot, and pulls any jailed player who
 * strays back to that spot. Lock and Release add and remove list entries keyed by KeyFor. The spot
 * is kept as an "x,y,z" string in Plugin.JailPosition and read back by TryGetPosition. Enforce
 * takes the current people, gives each jailed one a slot around the spot, and moves them there
 * through Teleporter when they are outside the radius.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LargerLobbyMod
{
    /// <summary>Isolate a player — a prison spot, plus a leash that drags them back if they run.</summary>
    internal static class Jail
    {
        /// <summary>
        /// Backed by a file in the config folder, so jailings last across sessions; each entry's
        /// key comes from KeyFor.
        /// </summary>
        private static readonly PlayerListFile jailed = new PlayerListFile("LargerLobbyMod.jailed.txt",
            "# Larger Lobby Mod jail list: platform-user-id|name (one per line)");

        /// <summary>A stable key when we have it — the platform user id, else EOS id + local id, else the name.</summary>
        internal static string KeyFor(PlayerManagerUI.PersonRow person)
        {
            // Takes the first id present: a user id wins, then the EOS id, then the name. For
            // example, EOS id "abc" with Local 2 gives "eos:abc/2", and Local 0 gives just
            // "eos:abc".
            if (!string.IsNullOrEmpty(person.UserId))
                return person.UserId;
            if (!string.IsNullOrEmpty(person.EosId))
                return "eos:" + person.EosId + (person.Local > 0 ? "/" + person.Local : "");
            return "name:" + person.Name;
        }

        internal static bool IsJailed(PlayerManagerUI.PersonRow person)
        {
            // The name key is also checked, so a player whose entry was keyed by name still
            // matches after an id becomes known.
            return jailed.Contains(KeyFor(person)) || jailed.Contains("name:" + person.Name);
        }

        internal static List<PlayerListFile.Entry> All()
        {
            return jailed.All();
        }

        internal static bool TryGetPosition(out Vector3 position)
        {
            position = Vector3.zero;
            // A null setting becomes "", which splits into one part and fails the length check.
            string[] parts = (Plugin.JailPosition.Value ?? "").Split(',');
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                && (position = new Vector3(x, y, z)) is var _;
        }

        internal static void SetPosition(Vector3 position)
        {
            // Invariant culture keeps "." as the decimal mark so TryGetPosition can parse it back;
            // values are rounded to one decimal.
            Plugin.JailPosition.Value = position.x.ToString("0.0", CultureInfo.InvariantCulture) + ","
                + position.y.ToString("0.0", CultureInfo.InvariantCulture) + ","
                + position.z.ToString("0.0", CultureInfo.InvariantCulture);
            Plugin.Logger.LogInfo("[Jail] Jail set to " + Format(position));
        }

        internal static string Format(Vector3 p)
        {
            return "X " + p.x.ToString("0.0", CultureInfo.InvariantCulture)
                + "   Y " + p.y.ToString("0.0", CultureInfo.InvariantCulture)
                + "   Z " + p.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        internal static string Lock(PlayerManagerUI.PersonRow person)
        {
            // Jailing without a usable spot would leave Enforce with nowhere to send the player. A
            // key already on the list is not added twice.
            if (!TryGetPosition(out _))
                return "Set the jail location first.";
            jailed.Add(KeyFor(person), person.Name);
            Plugin.Logger.LogInfo("[Jail] Jailed '" + person.Name + "'");
            return "Jailed " + person.Name + ".";
        }

        internal static string Release(PlayerManagerUI.PersonRow person)
        {
            // Both key forms are removed, matching the two that IsJailed accepts.
            jailed.Remove(KeyFor(person));
            jailed.Remove("name:" + person.Name);
            Plugin.Logger.LogInfo("[Jail] Released '" + person.Name + "'");
            if (person.Controller != null)
                Teleporter.Bring(person.Controller, person.Name, 0, 1);  // slot 0 — a normal teleport
            return "Released " + person.Name + ".";
        }

        /// <summary>
        /// For list entries with no player in the world, so nobody is teleported.
        /// </summary>
        internal static void Release(PlayerListFile.Entry entry)
        {
            jailed.Remove(entry.Key);
            Plugin.Logger.LogInfo("[Jail] Released '" + entry.Name + "' (not in the world)");
        }

        /// <summary>Anyone jailed who's left the spot gets walked back.</summary>
        internal static void Enforce(List<PlayerManagerUI.PersonRow> people)
        {
            if (jailed.All().Count == 0 || !TryGetPosition(out Vector3 spot))
                return;
            // The radius is clamped to at least 1.
            float radius = Mathf.Max(1f, Plugin.JailRadius.Value);
            int n = 0;
            foreach (PlayerManagerUI.PersonRow person in people)
            {
                if (person.Controller == null || !IsJailed(person))
                    continue;
                // Each jailed player gets their own little spot, six to a ring and each ring 1.2 further out, so being snapped back onto another player doesn't happen
                Vector3 place = spot + Quaternion.Euler(0, n * 60f, 0) * Vector3.forward * (n == 0 ? 0f : 1.2f * ((n - 1) / 6 + 1));
                // n counts each jailed player with a controller, even one skipped below, so slots
                // don't shift between players. For example, n=1 gives 60° at 1.2, n=6 gives 360°
                // at 1.2, and n=7 gives 60° at 2.4.
                n++;
                PlayerCharacter controlled = person.Controller.GetPlayerCharacter();
                // A player with a pending teleport is skipped so they are not sent again before it
                // finishes.
                if (controlled == null || Teleporter.IsPending(person.Controller))
                    continue;
                if (Vector3.Distance(controlled.GetPlayerPosition(), place) <= radius)
                    continue;
                Teleporter.MoveTo(person.Controller, person.Name, place, Quaternion.identity, true);
            }
        }
    }
}
