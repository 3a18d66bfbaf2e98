/*
 * Records where the pointer went down and, on click, runs Tap only if it moved no more than 12
 * pixels, so scroll drags are ignored unless dragGuard is off.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SaveManager
{
    /// <summary>点击存档行：用 RowScroll 自带的 ScrollRect；这个组件只负责识别「轻点」（位移小于阈值）而忽略滚动拖拽。</summary>
    internal class RowClick : MonoBehaviour, IPointerDownHandler, IPointerClickHandler
    {
        public Action Tap;
        /// <summary>是否用位移阈值把滚动拖拽排除掉。存档行外层是可竖向滚动的 ScrollRect，必须开；mod 浏览那种不滚动的列表想要「按下即触发」才关。</summary>
        public bool dragGuard = true;
        private Vector2 _down;

        public void OnPointerDown(PointerEventData e) { _down = e.position; }
        public void OnPointerClick(PointerEventData e)
        {
            // Squared lengths are compared instead, so no square root is needed; a 10-pixel move
            // gives 100, which is not above 144, so it still counts as a tap.
            if (dragGuard && (e.position - _down).sqrMagnitude > 12f * 12f) return;   // 拖动（滚动）不算点击
            try { Tap?.Invoke(); }
            catch (Exception ex) { Log.Error("行点击异常：" + ex); }
        }
    }
}
