/*
 * Summary stored as each slot's meta.json and shown in the slot list, with two helpers that format
 * its creation time and run length.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SaveManager
{
    [Serializable]
    internal class SlotMeta
    {
        public int format = 1;
        public string name = "";
        public string createdAt = ""; // ISO 8601
        /// <summary>sp | mp</summary>
        public string mode = "sp";
        public int biome = 1;
        public string character = "";
        public List<string> players = new List<string>();
        public float runTime;
        public int itemCount;
        public bool sandbox;
        public bool cheated;
        public string note = "";
        public bool hasBackup;
        public long bytes;

        public string TimeText()
        {
            try
            {
                // Text that cannot be parsed is returned as stored; parsed times show as month-day
                // hour:minute.
                if (DateTime.TryParse(createdAt, out var t)) return t.ToString("MM-dd HH:mm");
            }
            catch { }
            return createdAt;
        }

        public string DurationText()
        {
            // Counts whole seconds only: runTime 3725.9 gives 1h2m, and 75 gives 1m15s because
            // hours are zero.
            int total = (int)Math.Floor(runTime);
            int h = total / 3600, m = (total % 3600) / 60;
            if (h > 0) return h + "h" + m + "m";
            return m + "m" + (total % 60) + "s";
        }
    }
}
