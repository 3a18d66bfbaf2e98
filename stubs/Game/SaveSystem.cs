// Stand-in for the game's SaveSystem: SaveGame writes persistentDataPath/save.sv as gzip-compressed JSON
// built from the running stand-in world, Unzip undoes the compression, and TryLoadGame reads save.sv
// back into a new run when loadedRun is set.
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class SaveSystem
{
    public static bool loadedRun;

    static string SavePath => Path.Combine(Application.persistentDataPath, "save.sv");

    public static void SaveGame()
    {
        var cam = PlayerCamera.main;
        var world = WorldGeneration.world;
        var body = cam.body;
        var pos = body.transform.position;
        var items = new JArray();
        foreach (var item in body.items) items.Add(new JObject { ["id"] = item });
        var save = new JObject
        {
            ["body"] = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["brainHealth"] = body.brainHealth },
            ["limbs"] = new JArray(new JObject { ["name"] = "armL" }, new JObject { ["name"] = "armR" }),
            ["items"] = items,
            ["itemComponents"] = new JArray(),
            ["bodyComponents"] = new JObject(),
            ["limbComponents"] = new JArray(),
            ["biome"] = world.biomeDepth,
            ["endlessLoops"] = 0,
            ["totalTraveled"] = world.totalTraveled,
            ["runTime"] = cam.runTime,
            ["cHeight"] = 180, ["cAge"] = 30, ["cId"] = PreRunScript.characterSelected, ["cVer"] = 1,
            ["savedRecipeData"] = new JObject { ["saved"] = new JArray() },
            ["lastHappiness"] = new JArray(),
            ["trapRarity"] = 1.0, ["lootRarity"] = 1.0,
            ["caloriesConsumed"] = 0,
            ["character"] = PreRunScript.characterSelected,
            ["isMercRun"] = false,
            ["cheatedSave"] = SteamManager.disableAchievements,
            ["runSettings"] = new JArray()
        };
        using (var file = File.Create(SavePath))
        using (var gz = new GZipStream(file, CompressionMode.Compress))
        {
            var bytes = Encoding.UTF8.GetBytes(save.ToString());
            gz.Write(bytes, 0, bytes.Length);
        }
    }

    public static string Unzip(byte[] bytes)
    {
        using (var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
        using (var reader = new StreamReader(gz, Encoding.UTF8))
            return reader.ReadToEnd();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryLoadGame()
    {
        if (!loadedRun || !File.Exists(SavePath)) return;
        loadedRun = false;
        var save = JObject.Parse(Unzip(File.ReadAllBytes(SavePath)));
        var world = WorldGeneration.world;
        var cam = PlayerCamera.main;
        world.biomeDepth = (int)save["biome"];
        world.totalTraveled = (int)save["totalTraveled"];
        cam.runTime = (float)save["runTime"];
        cam.body.transform.position = new Vector3((float)save["body"]["x"], (float)save["body"]["y"], 0f);
        cam.body.items.Clear();
        foreach (var item in save["items"]) cam.body.items.Add((string)item["id"]);
        PreRunScript.characterSelected = (int)save["character"];
        SteamManager.disableAchievements = (bool)save["cheatedSave"];
        Debug.Log("[game] loaded save.sv: depth " + world.biomeDepth + ", character " + PreRunScript.characterSelected);
    }
}
