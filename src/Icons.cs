/*
 * Draws two icons in code as boolean grids, each painted with a ring and then with filled and
 * cleared rectangles or a polygon. Each grid is turned into a sprite whose set cells become 8×8
 * blocks of opaque white on a transparent texture. Floppy and Exit build their sprite on first use
 * and return the cached one afterwards; Unity's null check also treats a destroyed sprite as
 * missing, so it is rebuilt.
 */
using UnityEngine;

namespace SaveManager
{
    internal static class Icons
    {
        #region 图标  程序化像素图标（无需图片资源，24×24 网格）

        // 采用布尔网格逐格绘制（而非着色器描线），线宽恒定且像素边缘硬朗。

        private static Sprite _floppy, _exit;

        /// <summary>软盘：方形外壳 + 留白的标签窗 + 细横线与滑槽。</summary>
        public static Sprite Floppy() { return _floppy != null ? _floppy : (_floppy = BuildFloppy()); }
        /// <summary>直接退出：开着一扇门（左侧竖板 + 右侧外倾面板），表示不启用存档直接进入游戏。</summary>
        public static Sprite Exit() { return _exit != null ? _exit : (_exit = BuildExit()); }

        /// <summary>
        /// This is the grid size for NewGrid, BuildFloppy, Rect and the three-argument ToSprite.
        /// </summary>
        private const int N = 24;
        private const float RingIn = 9.4f, RingOut = 10.6f;   // 圆环：内外半径（像素中心离圆心的距离）

        /// <summary>
        /// Marks cells whose distance from the centre 11.5, the midpoint of indices 0 to 23, lies
        /// between RingIn and RingOut. Example: cell (22,11) is about 10.51 away and is set, while
        /// (23,11) is about 11.51 away and stays clear.
        /// </summary>
        private static bool[,] NewGrid()
        {
            var g = new bool[N, N];
            float cc = (N - 1) / 2f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float d = Mathf.Sqrt((x - cc) * (x - cc) + (y - cc) * (y - cc));
                    if (d <= RingOut && d >= RingIn) g[x, y] = true;   // 环 = 外圆减去内圆
                }
            return g;
        }

        private static Sprite BuildFloppy()
        {
            // Later rectangles overwrite earlier ones, so the shell is filled first and then the
            // window and notch are cut from it. The slot is refilled inside the notch afterwards.
            // Coordinates are inclusive.
            var g = NewGrid();
            Rect(g, 7, 6, 15, 17, true);    // 实心外壳
            Rect(g, 8, 8, 14, 11, false);   // 标签窗（留白）
            Rect(g, 8, 12, 13, 12, true);   // 一段细横线
            Rect(g, 12, 15, 15, 17, false);  // 滑槽周围的缺口
            Rect(g, 13, 16, 14, 17, true);  // 滑槽
            return ToSprite(g, "SM.PixelFloppy");
        }

        /// <summary>32×32 细节版：外圆环 + 开着的门。
        /// <para>· 门：左侧竖板、上下两道横条，右侧为向外倾的梯形面板。</para></summary>
        private static Sprite BuildExit()
        {
            // Uses its own 32-cell grid with centre 15.5 and ring radii 12.6 to 14.2 instead of
            // NewGrid.
            int M = 32; float cc = (M - 1) / 2f;
            var g = new bool[M, M];
            // 外圆环
            for (int y = 0; y < M; y++)
                for (int x = 0; x < M; x++)
                {
                    float d = Mathf.Sqrt((x - cc) * (x - cc) + (y - cc) * (y - cc));
                    if (d <= 14.2f && d >= 12.6f) g[x, y] = true;
                }
            // 门：左侧竖条
            RectN(g, M, 8, 9, 8, 24, true);
            // 上横条
            RectN(g, M, 9, 9, 16, 9, true);
            // 下横条
            RectN(g, M, 9, 24, 16, 24, true);
            // 右侧外倾面板（梯形）
            Poly(g, M, new[] { new Vector2(16.5f, 9), new Vector2(22.5f, 11), new Vector2(22.5f, 22), new Vector2(16.5f, 24) }, true);
            return ToSprite(g, M, "SM.PixelDoorOpen");
        }

        /// <summary>
        /// Works like Rect but is clamped to a grid of size n, with both ends inclusive.
        /// </summary>
        private static void RectN(bool[,] g, int n, int x0, int y0, int x1, int y1, bool on)
        {
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(n - 1, y1); y++)
                for (int x = Mathf.Max(0, x0); x <= Mathf.Min(n - 1, x1); x++) g[x, y] = on;
        }

        /// <summary>偶奇规则实心多边形（以像素中心判内外）。</summary>
        private static void Poly(bool[,] g, int n, Vector2[] pts, bool on)
        {
            // Tests each cell's centre (x+0.5, y+0.5) by counting polygon edges crossed to its
            // right; an odd count means inside. Horizontal edges fail the first test, so their
            // zero height is never divided by. Example: on row 15 (py 15.5) the trapezoid's edges
            // at x 16.5 and 22.5 both qualify, so cells 16 to 21 are filled.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    bool inside = false;
                    for (int a = 0, b = pts.Length - 1; a < pts.Length; b = a++)
                    {
                        float ax = pts[a].x, ay = pts[a].y, bx = pts[b].x, by = pts[b].y;
                        if ((ay > py) != (by > py) && px < (bx - ax) * (py - ay) / (by - ay) + ax) inside = !inside;
                    }
                    if (inside) g[x, y] = on;
                }
        }

        private static void Rect(bool[,] g, int x0, int y0, int x1, int y1, bool on)
        {
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(N - 1, y1); y++)
                for (int x = Mathf.Max(0, x0); x <= Mathf.Min(N - 1, x1); x++)
                    g[x, y] = on;
        }

        /// <summary>原版 24×24 → 每像素放大 8 倍（192px 纹理）。只用透明 / 纯白两色，FilterMode.Point，
        /// 最近邻放大后每个像素块色值完全恒定，边缘零渐变。</summary>
        private static Sprite ToSprite(bool[,] g, string name) { return ToSprite(g, N, name); }

        private static Sprite ToSprite(bool[,] g, int n, string name)
        {
            // Each grid cell becomes an 8×8 block, so 24 cells give a 192-pixel texture and 32
            // give 256. Unity textures start at the bottom row, so grid row 0 is drawn at the
            // bottom of the sprite.
            int s = n * 8;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Point;
            var px = new Color32[s * s];
            Color32 clear = new Color32(0, 0, 0, 0), ink = new Color32(255, 255, 255, 255);
            for (int i = 0; i < px.Length; i++) px[i] = clear;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (g[x, y])
                        for (int dy = 0; dy < 8; dy++)
                            for (int dx = 0; dx < 8; dx++)
                                px[(y * 8 + dy) * s + (x * 8 + dx)] = ink;
            // Apply uploads the pixels. The sprite is pivoted at its centre at 100 pixels per
            // unit.
            tex.SetPixels32(px); tex.Apply();
            var sp = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            sp.name = name;
            return sp;
        }

        #endregion
    }
}
