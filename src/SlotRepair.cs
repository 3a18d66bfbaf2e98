/*
 * Checks a save.sv before it is restored, loaded or captured. The bytes are unzipped via
 * SaveSystem.Unzip and parsed as a JSON object. The object is tested for every required top-level
 * field, then for each field's JSON type, stopping at the first problem. Nothing is written back;
 * Repair only logs the validation error.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SaveManager
{
    internal static class SlotRepair
    {
        /// <summary>
        /// Each name's presence is checked first, and only these names can appear in the missing
        /// list.
        /// </summary>
        private static readonly string[] RequiredFields =
        {
            "body", "limbs", "items", "itemComponents", "bodyComponents", "limbComponents",
            "biome", "endlessLoops", "totalTraveled", "runTime", "cHeight", "cAge", "cId", "cVer",
            "savedRecipeData", "lastHappiness", "trapRarity", "lootRarity", "caloriesConsumed",
            "character", "isMercRun", "cheatedSave", "runSettings"
        };

        /// <summary>读 save.sv：仅读验证，不修改。</summary>
        public static bool Validate(string slotSavePath, out List<string> missing, out string error)
        {
            byte[] bytes;
            try
            {
                bytes = FsUtil.ReadFile(slotSavePath);
            }
            catch (Exception e)
            {
                // A read failure reports no missing fields, only the error.
                missing = new List<string>();
                error = "存档无法读取：" + e.Message;
                return false;
            }
            return Validate(bytes, out missing, out error);
        }

        /// <summary>验证存档 JSON 必需字段与基本结构。</summary>
        public static bool Validate(byte[] bytes, out List<string> missing, out string error)
        {
            missing = new List<string>();
            error = null;
            try
            {
                if (bytes == null || bytes.Length == 0) { error = "save.sv 为空"; return false; }

                var save = JObject.Parse(SaveSystem.Unzip(bytes));
                foreach (string field in RequiredFields)
                {
                    // A field present with JSON null is a JValue, not C# null, so it passes this
                    // check and fails a later type check.
                    if (save[field] == null) missing.Add(field);
                }

                if (missing.Count > 0)
                {
                    error = "存档缺少必需字段：" + string.Join(", ", missing);
                    return false;
                }

                string[] objectFields = { "body", "bodyComponents", "savedRecipeData" };
                string[] arrayFields = { "limbs", "items", "itemComponents", "limbComponents", "lastHappiness", "runSettings" };
                foreach (string field in objectFields)
                {
                    // Indexing cannot return null here because every required field was proven
                    // present above.
                    if (save[field].Type != JTokenType.Object)
                    {
                        error = "字段 " + field + " 类型错误（期望对象）";
                        return false;
                    }
                }
                foreach (string field in arrayFields)
                {
                    if (save[field].Type != JTokenType.Array)
                    {
                        error = "字段 " + field + " 类型错误（期望数组）";
                        return false;
                    }
                }
                // savedRecipeData is already known to be an object, so its nested saved entry can
                // be indexed.
                if (save["savedRecipeData"]["saved"] == null ||
                    save["savedRecipeData"]["saved"].Type != JTokenType.Array)
                {
                    error = "字段 savedRecipeData.saved 缺失或类型错误";
                    return false;
                }
                foreach (string field in new[] { "isMercRun", "cheatedSave" })
                {
                    if (save[field].Type != JTokenType.Boolean)
                    {
                        error = "字段 " + field + " 类型错误（期望布尔）";
                        return false;
                    }
                }
                string[] intFields = { "biome", "endlessLoops", "totalTraveled", "cHeight", "cAge", "cId", "cVer",
                    "caloriesConsumed", "character" };
                foreach (string field in intFields)
                {
                    if (save[field].Type != JTokenType.Integer)
                    {
                        error = "字段 " + field + " 类型错误（期望整数）";
                        return false;
                    }
                    // A JSON integer may exceed 32 bits. For example, cId 3000000000 parses as a
                    // long but is above int.MaxValue and fails, and a value too large even for
                    // long fails TryParse.
                    if (!long.TryParse(save[field].ToString(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out long intValue)
                        || intValue < int.MinValue || intValue > int.MaxValue)
                    {
                        error = "字段 " + field + " 超出游戏整数范围";
                        return false;
                    }
                }
                foreach (string field in new[] { "runTime", "trapRarity", "lootRarity" })
                {
                    // Integer and float both pass, so runTime 120 and 120.5 are accepted alike.
                    if (save[field].Type != JTokenType.Integer && save[field].Type != JTokenType.Float)
                    {
                        error = "字段 " + field + " 类型错误（期望数值）";
                        return false;
                    }
                }

                // Only items and limbs have their elements checked; the casts cannot fail because
                // both were proven to be arrays.
                foreach (JToken item in (JArray)save["items"])
                {
                    if (item.Type != JTokenType.Object) { error = "items 包含非对象元素"; return false; }
                }
                foreach (JToken limb in (JArray)save["limbs"])
                {
                    if (limb.Type != JTokenType.Object) { error = "limbs 包含非对象元素"; return false; }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any other exception, such as bytes that fail to unzip or text that is not a JSON
                // object, becomes a validation failure instead of propagating.
                error = "存档无法验证：" + e.Message;
                return false;
            }
        }

        /// <summary>仅验证老档并记录问题；不做修补，始终返回 null。</summary>
        public static byte[] Repair(string slotSavePath, out List<string> missing)
        {
            // missing is filled only when fields are absent; a type error leaves it empty but is
            // still logged.
            if (!Validate(slotSavePath, out missing, out string error))
                Log.Warn("[老档验证] " + error);
            return null;
        }
    }
}
