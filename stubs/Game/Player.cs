// Stand-in for the game's player classes: PlayerCamera (the run's camera, input and alerts), Body (the
// player's body and inventory) and PauseHandler (the Escape pause menu: a ring of buttons whose rest
// positions live in the private buttonPos list).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;
    /// <summary>Seconds of game time in this run.</summary>
    public float runTime;

    void Awake() { main = this; }

    void Update()
    {
        runTime += Time.deltaTime;
        HandleInput();
    }

    /// <summary>Movement and the game's own keys are not simulated here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput() { }

    public void ToMainMenu()
    {
        Time.timeScale = 1f;
        PauseHandler.paused = false;
        SceneManager.LoadScene("MainMenu");
    }

    public void DoAlert(string text, bool important) => Debug.Log("[alert] " + text);

    public static void PlayUISound(string name, float volume) { }
}

public class Body : MonoBehaviour
{
    public Rigidbody2D rb;
    public float brainHealth = 100f;
    public List<string> items = new List<string> { "flashlight", "rope" };
}

public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;
    public List<RectTransform> buttons = new List<RectTransform>();
    public RectTransform center;
    public GameObject ring;
    List<Vector2> buttonPos = new List<Vector2>();

    void Awake() { main = this; paused = false; }

    /// <summary>Lays the buttons on a ring around the center, 36 degrees apart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        buttonPos.Clear();
        for (int i = 0; i < buttons.Count; i++)
        {
            float a = (180f + 36f * i) * Mathf.Deg2Rad;
            buttonPos.Add(new Vector2(Mathf.Cos(a) * 200f, Mathf.Sin(a) * 200f));
        }
        ring.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) TogglePause();
        for (int i = 0; i < buttons.Count && i < buttonPos.Count; i++)
            if (buttons[i] != null) buttons[i].localPosition = buttonPos[i];
    }

    public static void TogglePause()
    {
        paused = !paused;
        Time.timeScale = paused ? 0f : 1f;
        if (main != null) main.ring.SetActive(paused);
    }
}
