using System.Collections.Concurrent;
using UnityEngine;

namespace SaveManager
{
    /// <summary>语言：跟游戏（PlayerPrefs "Language" 名的枚举值）/ 固定某语言。</summary>
    internal enum LangId { ZhHans = 0, ZhHant = 1, En = 2, Ja = 3, Ko = 4, Ru = 5, De = 6, Fr = 7, Es = 8, Pt = 9 }
}
