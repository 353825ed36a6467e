// The host's part, which the engine does in the game: the scene's objects built in code, the player loop run at
// about 60 frames a second, typed commands turned into keys, clicks and pointer moves, and the screen as text.
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The exam scene: every public field of the three scripts is set, and objects are named as the code looks
/// them up.
/// </summary>
public class ExamScene
{
    /// <summary>
    /// Public so the host can send a message to the manager's object; the manager sits on the
    /// Canvas, the root that Find and Show walk.
    /// </summary>
    public ExamDeliveryManager manager;
    /// <summary>
    /// The root of every object built here, and the only tree that Find searches and Show prints.
    /// </summary>
    GameObject canvas;
    /// <summary>
    /// The object last hovered; the next hover command sends it a pointer exit before the new
    /// object gets a pointer enter.
    /// </summary>
    GameObject hovered;
    /// <summary>
    /// A single texture handed to every button's PointerBehavior; Show prints its name, "pointer",
    /// as the cursor while it is set.
    /// </summary>
    Texture2D cursorPointer = new Texture2D(32, 32) { name = "pointer" };

    public ExamScene(RuntimePlatform platform)
    {
        // Must come first: NewScene empties the list of all objects, so objects built before it
        // would never receive frame messages or be found by FindObjectOfType.
        PlayerLoop.NewScene();
        // Set before any frame runs, so the Awake and Start that the first frame sends already see
        // the chosen platform.
        Application.platform = platform;
        canvas = new GameObject("Canvas");
        manager = canvas.AddComponent<ExamDeliveryManager>();

        manager.maskingIncreaseButton = AddButton("Masking Increase Button", canvas, "+");
        manager.maskingDecreaseButton = AddButton("Masking Decrease Button", canvas, "-");
        manager.maskingValueText = Add<Text>("Masking Value", canvas);
        manager.maskingMarker = Add<Image>("Masking Marker", canvas);
        manager.hearingLossIncreaseButton = AddButton("Level Increase Button", canvas, "+");
        manager.hearingLossDecreaseButton = AddButton("Level Decrease Button", canvas, "-");
        manager.hearingLossValueText = Add<Text>("Level Value", canvas);
        manager.hearingLossMarker = Add<Image>("Level Marker", canvas);
        manager.freqIncreaseButton = AddButton("Frequency Increase Button", canvas, "+");
        manager.freqDecreaseButton = AddButton("Frequency Decrease Button", canvas, "-");
        manager.freqValueText = Add<Text>("Frequency Value", canvas);
        manager.freqMarker = Add<Image>("Frequency Marker", canvas);

        manager.conductionToggleGroup = Add<ToggleGroup>("Conduction Toggle Group", canvas);
        foreach (var label in new[] { "RT Air", "RT Bone", "Left Air", "Left Bone" })
        {
            // Find matches a toggle by this object name, for example "RT Air Toggle", or by the
            // label text of its Text child, "RT Air".
            var toggle = Add<Toggle>(label + " Toggle", manager.conductionToggleGroup.gameObject);
            toggle.group = manager.conductionToggleGroup;
            Add<Text>("Text", toggle.gameObject).text = label;
            // The scene's wiring: a toggle turned on shows its ear and transducer.
            toggle.onValueChanged.AddListener(isOn =>
            {
                // Turning one toggle on turns the group's previous one off, which also fires
                // false; skipping false gives one routing update for each switch.
                if (isOn)
                {
                    // Passes the object name with its suffix, for example "Left Bone Toggle", not
                    // the label.
                    manager.UpdateRoutingDisplay(toggle.name);
                }
            });
        }
        manager.transducerText = Add<Text>("Transducer", canvas);
        manager.routingText = Add<Text>("Routing", canvas);
        manager.presentStimulusButton = AddButton("Present Stimulus Button", canvas, "Present");
        manager.detectorDisplay = Add<Animator>("Detector Display", canvas);
        manager.speaker = Add<Image>("Speaker", canvas);
        manager.maskingSpeaker = Add<Image>("Masking Speaker", canvas);

        manager.examReadyOverlay = Add("Exam Ready Overlay", canvas);
        Add<Text>("Text", manager.examReadyOverlay).text = "The exam is ready.";
        AddButton("Start Exam Button", manager.examReadyOverlay, "Start");
        manager.examCompletedOverlay = Add("Exam Completed Overlay", canvas);
        var confirmation = Add("Confirmation", manager.examCompletedOverlay);
        Add<Text>("Text", confirmation).text = "End the exam?";
        AddButton("YesButton", confirmation, "Yes");
        AddButton("NoButton", confirmation, "No");
        var completed = Add("ExamCompleted", manager.examCompletedOverlay);
        Add<Text>("Text", completed).text = "The exam is completed.";
        AddButton("Submit Button", completed, "Submit");

        manager.selectExamFileOverlay = Add("Select Exam File Overlay", canvas);
        var chooser = manager.selectExamFileOverlay.AddComponent<SelectExamFileController>();
        // The cast holds because every object is built with a RectTransform as its transform.
        chooser.scrollView = (RectTransform)Add("Scroll View", manager.selectExamFileOverlay).transform;
        chooser.content = (RectTransform)Add("Content", chooser.scrollView.gameObject).transform;
        chooser.itemButton = AddButton("Item Button", chooser.content.gameObject, "Exam file");
        // The template item gets a height of 30, measured from the top edge.
        chooser.itemButton.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, 30);

        manager.helpOverlay = Add("Help Overlay", canvas);
        Add<Text>("Text", manager.helpOverlay).text = "1-4 ear and transducer, Q/W level, A/S frequency, Z/X masking, Space tone, F1 or H help, Escape close";
        manager.exitButton = AddButton("Exit Button", canvas, "Exit");

        // Hidden only after every object exists. None of these behaviours has had Awake yet, so no
        // OnDisable is sent, and the first frame skips them: an object under an inactive parent
        // gets Awake and Start only once it is shown.
        foreach (var inactive in new[] { manager.speaker.gameObject, manager.maskingSpeaker.gameObject, manager.examReadyOverlay, manager.examCompletedOverlay, confirmation, completed, manager.selectExamFileOverlay, manager.helpOverlay })
        {
            inactive.SetActive(false);
        }
    }

    /// <summary>
    /// Runs one typed command, then one frame, and returns the screen. An empty line only lets a frame pass.
    /// </summary>
    public string Execute(string line)
    {
        // Splits into the command word and the rest, so a label with spaces such as "RT Air" stays
        // one argument. An empty or blank line gives a single empty word. A command with no
        // argument, other than hover, fails on words[1].
        var words = line.Trim().Split(' ', 2);
        // Commands other than key press no keys in their frame.
        var keys = new KeyCode[0];
        switch (words[0])
        {
            case "":
                break;
            case "key":
                // Checks names only, so "3" is rejected even though Enum.Parse would accept a
                // number string. The check is case-sensitive, so "space" fails.
                if (!Enum.IsDefined(typeof(KeyCode), words[1]))
                {
                    throw new ArgumentException("Unknown key: " + words[1]);
                }
                // The key is down only in the single frame run at the end of this method.
                keys = new[] { Enum.Parse<KeyCode>(words[1]) };
                break;
            case "click":
                // Looked up first, so an unknown name throws before any frame passes.
                var target = Find(words[1]);
                // Run logs an exception from a listener, and the command still goes on to its
                // frame.
                PlayerLoop.Run(() =>
                {
                    var toggle = target.GetComponent<Toggle>();
                    if (toggle != null)
                    {
                        // A toggle that is already on fires nothing.
                        toggle.isOn = true;
                    }
                    target.GetComponent<Button>()?.onClick.Invoke();
                });
                break;
            case "hover":
                var left = hovered;
                // "hover" with no argument only sends the exit and clears the hovered object.
                hovered = words.Length > 1 ? Find(words[1]) : null;
                // Exit and enter run as separate calls, so an exception in the exit handler does
                // not skip the enter. Hovering the same object twice sends it an exit and then an
                // enter.
                PlayerLoop.Run(() => left?.GetComponent<IPointerExitHandler>()?.OnPointerExit(new PointerEventData()));
                PlayerLoop.Run(() => hovered?.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(new PointerEventData()));
                break;
            case "wait":
                // Counted in engine time, which advances 1/60 s a frame. For "wait 0.5" that is
                // about 30 frames, then one more at the end of this method. Application.Quit ends
                // the wait early.
                var until = Time.time + float.Parse(words[1], CultureInfo.InvariantCulture);
                while (Time.time < until && !PlayerLoop.quit)
                {
                    NextFrame();
                }
                break;
            default:
                // Throws before any frame runs; the host prints only the message.
                throw new ArgumentException("Unknown command: " + line);
        }
        NextFrame(keys);
        return Show();
    }

    /// <summary>
    /// The active button or toggle whose object name or label text is the given text.
    /// </summary>
    GameObject Find(string text)
    {
        // Inactive objects are left out, so the buttons of a hidden overlay cannot be clicked. The
        // search goes depth first in creation order, and the first match wins: "click +" reaches
        // the Masking Increase Button, because it was added before the other "+" buttons.
        foreach (var transform in canvas.GetComponentsInChildren<Transform>())
        {
            // The first Text on the object or on any active descendant; for a button or a toggle,
            // that is its "Text" child.
            var label = transform.GetComponentInChildren<Text>();
            if ((transform.GetComponent<Button>() != null || transform.GetComponent<Toggle>() != null) && (transform.name == text || label?.text == text))
            {
                return transform.gameObject;
            }
        }
        throw new ArgumentException("No active button or toggle: " + text);
    }

    void NextFrame(params KeyCode[] keys)
    {
        // Each frame adds exactly 1/60 s of engine time, however long the frame really took.
        PlayerLoop.Frame(1f / 60, keys);
        // 1000 / 60 is 16 in integer division, so the real pace is a little over 60 frames a
        // second.
        Thread.Sleep(1000 / 60);
    }

    /// <summary>
    /// Each active object with its text, a toggle that is on and a turned dial's angle, then an indicator flash
    /// since the last print, the cursor and the window's size.
    /// </summary>
    string Show()
    {
        var screen = new StringBuilder();
        foreach (var transform in canvas.GetComponentsInChildren<Transform>())
        {
            // Two spaces for each ancestor: the Canvas starts at the margin, its children are
            // indented two spaces, and a button's "Text" four.
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                screen.Append("  ");
            }
            screen.Append(transform.name);
            var text = transform.GetComponent<Text>();
            if (text != null)
            {
                // A Text whose text was never set prints as empty quotes.
                screen.Append(" \"" + text.text + "\"");
            }
            if (transform.GetComponent<Toggle>()?.isOn == true)
            {
                screen.Append(" [on]");
            }
            // Only a turned object shows an angle. Rotate keeps angles within 0 to 360, so a turn
            // of -30 prints as 330.
            if (transform.eulerAngles.z != 0f)
            {
                screen.Append(" angle " + transform.eulerAngles.z);
            }
            screen.AppendLine();
        }
        // Cleared once printed, so each flash shows on a single screen; several plays between two
        // prints show as one flash.
        if (manager.detectorDisplay.playedState != null)
        {
            screen.AppendLine("indicator: flash");
            manager.detectorDisplay.playedState = null;
        }
        // Screen reports 0x0 until something calls SetResolution.
        screen.AppendLine("cursor: " + (Cursor.texture == null ? "system" : Cursor.texture.name) + ", window: " + Screen.width + "x" + Screen.height);
        return screen.ToString();
    }

    /// <summary>
    /// SetParent appends to the parent's children, so creation order is the order in which Find
    /// searches and Show prints.
    /// </summary>
    static GameObject Add(string name, GameObject parent)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent.transform);
        return gameObject;
    }

    /// <summary>
    /// The new() constraint is there because AddComponent requires it.
    /// </summary>
    static T Add<T>(string name, GameObject parent) where T : Component, new()
    {
        return Add(name, parent).AddComponent<T>();
    }

    /// <summary>
    /// Not static, because every button shares the instance's cursor texture.
    /// </summary>
    Button AddButton(string name, GameObject parent, string label)
    {
        var button = Add<Button>(name, parent);
        button.gameObject.AddComponent<PointerBehavior>().cursorPointer = cursorPointer;
        Add<Text>("Text", button.gameObject).text = label;
        return button;
    }
}
