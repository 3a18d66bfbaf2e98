/*
 * Reports whether the running tutorial course has "sandbox" in its locale name, reading
 * TutorialHandler.main and its activeCourse by reflection; a missing field, handler or course, or
 * any exception, yields false.
 */
using System;
using System.Reflection;

namespace SaveManager
{
    /// <summary>
    /// 当前是不是沙盒教程的进程。
    /// </summary>
    internal static class Sandbox
    {
        /// <summary>
        /// Both fields are looked up once at type initialization; a null result means the field was
        /// not found and IsActive returns false.
        /// </summary>
        private static readonly FieldInfo MainField =
            typeof(TutorialHandler).GetField("main", BindingFlags.Public | BindingFlags.Static);
        private static readonly FieldInfo CourseField =
            typeof(TutorialHandler).GetField("activeCourse", BindingFlags.Public | BindingFlags.Instance);

        /// <summary>当前正在跑一个 locale 名里带 sandbox 的教程课程。</summary>
        public static bool IsActive
        {
            get
            {
                try
                {
                    UnityEngine.Object handler = MainField != null ? MainField.GetValue(null) as UnityEngine.Object : null;
                    // The Unity Object cast makes this use Unity's null comparison, so a destroyed
                    // handler also counts as absent.
                    if (handler == null) return false;
                    if (CourseField == null) return false;
                    var course = CourseField.GetValue(handler) as TutorialCourse;
                    if (course == null) return false;
                    string n = course.LocaleName();
                    return !string.IsNullOrEmpty(n)
                        && n.IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch (Exception ex)
                {
                    Log.Warn("沙盒检测失败：" + ex.Message);   // 吞掉会把沙盒归类成主存档，静默串档
                    return false;
                }
            }
        }
    }
}
