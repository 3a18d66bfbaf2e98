// Stand-in for the game's world classes: WorldGeneration runs its stage coroutines to build a small
// terrain grid from UnityEngine.Random (so a seed gives a map) and to place the entities, FluidManager
// holds and settles a fluid grid, and MineScript, WaterContainerItem and LifepodPump are the entities whose behaviour the plug-in pauses.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public int biomeDepth = 1, totalTraveled, width = 64, height = 32;
    public bool generatingWorld;
    int[,] worldBlocks;
    Transform chip;
    int background;

    void Awake() { world = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        generatingWorld = true;
        StartCoroutine(Generate());
    }

    IEnumerator Generate()
    {
        yield return WorldPreprocess();
        yield return WorldCreateBackground();
        yield return WorldGenerateTerrain();
        yield return WorldGenerateWorldBorders();
        yield return WorldPlaceChip();
        yield return WorldGenerateStructures();
        yield return WorldPlacePlayer();
        yield return WorldPlaceEntities();
        yield return FinishWorldGeneration();
        yield return GeothermalLavaCool();
    }

    internal bool IsSolid(int x, int y) => worldBlocks != null && worldBlocks[x, y] != 0;

    int Surface(int x) { int y = height - 1; while (y > 0 && worldBlocks[x, y - 1] == 0) y--; return y; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldPreprocess()
    {
        worldBlocks = new int[width, height];
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldCreateBackground()
    {
        background = Random.Range(0, 4);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldGenerateTerrain()
    {
        for (int x = 0; x < width; x++)
        {
            int ground = Random.Range(height / 3, height * 2 / 3);
            for (int y = 0; y < ground; y++) worldBlocks[x, y] = Random.Range(1, 4);
            if (x % 16 == 15) yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldGenerateWorldBorders()
    {
        for (int x = 0; x < width; x++) worldBlocks[x, 0] = 9;
        for (int y = 0; y < height; y++) worldBlocks[0, y] = worldBlocks[width - 1, y] = 9;
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldPlaceChip()
    {
        chip = new GameObject("Chip").transform;
        chip.SetParent(transform, false);
        int x = Random.Range(1, width - 1);
        chip.localPosition = new Vector3(x, Surface(x), 0f);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldGenerateStructures()
    {
        for (int i = 0; i < 4; i++)
        {
            int cx = Random.Range(2, width - 2), cy = Random.Range(2, height / 3);
            for (int x = cx - 1; x <= cx + 1; x++)
                for (int y = cy - 1; y <= cy + 1; y++) worldBlocks[x, y] = 0;
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldPlacePlayer()
    {
        int x = Random.Range(1, width - 1);
        PlayerCamera.main.body.transform.position = new Vector3(x, Surface(x), 0f);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WorldPlaceEntities()
    {
        var fluid = new byte[width, height];
        for (int i = 0; i < 12; i++)
        {
            int x = Random.Range(1, width - 1), y = Random.Range(1, height - 1);
            if (!IsSolid(x, y)) fluid[x, y] = (byte)Random.Range(1, 256);
        }
        FluidManager.main.fluid = fluid;
        new GameObject("Mine", typeof(MineScript));
        new GameObject("Canister", typeof(WaterContainerItem));
        new GameObject("Pump", typeof(LifepodPump));
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator FinishWorldGeneration()
    {
        yield return null;
        generatingWorld = false;
        SaveSystem.TryLoadGame();
        Debug.Log("[game] world ready: depth " + biomeDepth + ", background " + background);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator GeothermalLavaCool()
    {
        int x = Random.Range(1, width - 1);
        worldBlocks[x, 1] = 5;
        yield return null;
    }
}

public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    public byte[,] fluid;
    /// <summary>Steps the fluid simulation has run.</summary>
    public int steps;

    void Awake() { main = this; }

    /// <summary>Each step every fluid cell with open space below falls one cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var world = WorldGeneration.world;
        if (fluid == null || world == null) return;
        steps++;
        for (int y = 1; y < fluid.GetLength(1); y++)
            for (int x = 0; x < fluid.GetLength(0); x++)
                if (fluid[x, y] != 0 && fluid[x, y - 1] == 0 && !world.IsSolid(x, y - 1))
                {
                    fluid[x, y - 1] = fluid[x, y];
                    fluid[x, y] = 0;
                }
    }
}

public class MineScript : MonoBehaviour
{
    public bool exploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter2D(Collision2D collision)
    {
        exploded = true;
        Debug.Log("[game] mine exploded");
    }
}

public class WaterContainerItem : MonoBehaviour
{
    public float water;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { water += Time.deltaTime; }
}

public class LifepodPump : MonoBehaviour
{
    public int pumped;

    void Start() { StartCoroutine(PumpLoop()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator PumpLoop()
    {
        while (true)
        {
            pumped++;
            yield return null;
        }
    }
}
