// One test a job through the example's scene and the stand-in's loop, then the rules and error paths that the
// jobs rest on. The tests share the engine's static state and the working directory, so they run one at a time.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExamTests
{
    /// <summary>
    /// Console output goes here because the constructor redirects Console.Out to it; the error-path
    /// test searches it for the exception name and the HTTP status line, which never reach the
    /// screen text.
    /// </summary>
    StringWriter log = new StringWriter();
    ExamScene scene;
    /// <summary>
    /// Holds the text that the latest scene.Execute call returned, and every assertion reads it;
    /// Flashes calls Execute directly, so its key presses leave this unchanged.
    /// </summary>
    string screen;

    /// <summary>
    /// Each test gets a fresh temporary directory as the current directory, so exam files written
    /// by one test never show up in another test's chooser; the current directory is process-wide,
    /// which is why parallel runs are disabled.
    /// </summary>
    public ExamTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(log);
    }

    /// <summary>
    /// The response is always y and the stimulus is always tone; for example, Item("RT Air", 250,
    /// 10, 0, 5) describes a 250 frequency with hearing loss 10, masking 0 and inconsistency 5,
    /// typed "p".
    /// </summary>
    static string Item(string conduction, int frequency, int hearingLoss, int masking, int inconsistency, string type = "p")
    {
        return "<items><type>" + type + "</type><conduction>" + conduction + "</conduction><frequency>" + frequency + "</frequency><hearing_loss>" + hearingLoss
            + "</hearing_loss><masking>" + masking + "</masking><inconsistency>" + inconsistency + "</inconsistency><response>y</response><stimulus>tone</stimulus></items>";
    }

    static string Exam(params string[] items)
    {
        // With no arguments this yields "<exam></exam>", an exam with no items.
        return "<exam>" + string.Concat(items) + "</exam>";
    }

    void Start(RuntimePlatform platform = RuntimePlatform.WindowsPlayer)
    {
        scene = new ExamScene(platform);
        // Executing an empty line renders the first screen without sending any input.
        screen = scene.Execute("");
    }

    /// <summary>
    /// A single file named exam.xml loads without the chooser, so only the Start Exam click is
    /// needed before the keys respond.
    /// </summary>
    void StartExam(params string[] items)
    {
        File.WriteAllText("exam.xml", Exam(items));
        Start();
        Run("click Start Exam Button");
    }

    void Run(params string[] lines)
    {
        foreach (var line in lines)
        {
            screen = scene.Execute(line);
        }
    }

    /// <summary>
    /// Polls at most 100 times at 0.05 each, about 5 seconds of scene time, and returns quietly on
    /// timeout so the assertion that follows reports the failure.
    /// </summary>
    void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            Run("wait 0.05");
        }
    }

    int Flashes(int tones)
    {
        // Counts how many of the given Space presses produce a screen containing the flash
        // indicator.
        return Enumerable.Range(0, tones).Count(_ => scene.Execute("key Space").Contains("indicator: flash"));
    }

    /// <summary>
    /// Answers one GET on 127.0.0.1 with the given status and body, and returns the URL.
    /// </summary>
    static string Serve(int status, string body)
    {
        // Port 0 makes the OS pick a free port; the probe is stopped only so that HttpListener can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The background task answers exactly one request and then stops the listener; the prefix
        // ends in "/", so the exam.xml path on the returned URL still matches it.
        Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            listener.Stop();
        });
        return url + "exam.xml";
    }

    [Fact]
    public void StartSetsTheWindowAndTheDefaultsAndOpensTheChooser()
    {
        // With two files nothing loads by itself, so the chooser overlay appears next to the
        // default control values.
        File.WriteAllText("a.xml", Exam());
        File.WriteAllText("b.xml", Exam());
        Start();
        Assert.Contains("window: 800x640", screen);
        Assert.Contains("RT Air Toggle [on]", screen);
        Assert.Contains("Transducer \"Phone\"", screen);
        Assert.Contains("Routing \"Right\"", screen);
        Assert.Contains("Masking Value \"0\"", screen);
        Assert.Contains("Level Value \"0\"", screen);
        Assert.Contains("Frequency Value \"125\"", screen);
        Assert.Contains("Select Exam File Overlay", screen);
    }

    [Fact]
    public void ChooserListsTheFilesAndLoadsTheOneClicked()
    {
        File.WriteAllText("a.xml", Exam(Item("RT Air", 125, 0, 0, 0)));
        // b.xml lacks most fields yet is still listed; only a.xml is clicked and loaded.
        File.WriteAllText("b.xml", "<exam><items><type>p</type></items></exam>");
        Start();
        Assert.Contains("Text \"a.xml\"", screen);
        Assert.Contains("Text \"b.xml\"", screen);
        Run("click a.xml");
        Assert.DoesNotContain("Select Exam File Overlay", screen);
        Assert.Contains("Exam Ready Overlay", screen);
    }

    [Fact]
    public void OneExamFileLoadsAtOnceAndTheReadyButtonStartsTheKeys()
    {
        File.WriteAllText("exam.xml", Exam(Item("RT Air", 125, 0, 0, 0)));
        Start();
        Assert.Contains("Exam Ready Overlay", screen);
        // Before Start Exam is clicked the X key has no effect, so masking stays at 0.
        Run("key X");
        Assert.Contains("Masking Value \"0\"", screen);
        Run("click Start Exam Button", "key X");
        Assert.DoesNotContain("Exam Ready Overlay", screen);
        Assert.Contains("Masking Value \"5\"", screen);
    }

    [Fact]
    public void WebGlPlayerLoadsTheExamFromTheUrlItIsHanded()
    {
        var url = Serve(200, Exam(Item("RT Air", 125, 0, 0, 0)));
        Start(RuntimePlatform.WebGLPlayer);
        // On the WebGL platform no chooser appears; loading starts only when the
        // LoadAudiometerFile message brings a URL, and it finishes later, hence WaitFor.
        Assert.DoesNotContain("Select Exam File Overlay", screen);
        scene.manager.gameObject.SendMessage("LoadAudiometerFile", url);
        WaitFor(() => screen.Contains("Exam Ready Overlay"));
        Assert.Contains("Exam Ready Overlay", screen);
    }

    [Fact]
    public void MaskingMovesWithButtonsAndKeysAndShowsItsSpeakerAbove0()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        Run("click Masking Increase Button");
        Assert.Contains("Masking Value \"5\"", screen);
        // Each step turns the marker 36 degrees back from 360: one step gives 324 and two give
        // 288; at zero the marker line has no angle.
        Assert.Contains("Masking Marker angle 324", screen);
        Assert.Contains("Masking Speaker", screen);
        Run("key X");
        Assert.Contains("Masking Value \"10\"", screen);
        Assert.Contains("Masking Marker angle 288", screen);
        Run("key Z", "click Masking Decrease Button");
        Assert.Contains("Masking Value \"0\"", screen);
        // The marker line ending right after its name shows that no angle is drawn at zero.
        Assert.Contains("Masking Marker" + Environment.NewLine, screen);
        Assert.DoesNotContain("Masking Speaker", screen);
    }

    [Fact]
    public void LevelMovesWithButtonsAndKeys()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        Run("click Level Increase Button", "key W");
        Assert.Contains("Level Value \"10\"", screen);
        Assert.Contains("Level Marker angle 288", screen);
        Run("key Q", "click Level Decrease Button");
        Assert.Contains("Level Value \"0\"", screen);
        Assert.Contains("Level Marker" + Environment.NewLine, screen);
    }

    [Fact]
    public void FrequencyMovesWithButtonsAndKeys()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        // Two steps up from 125 go through 250 to 500, so the angle is 288, the same as two steps
        // of level or masking.
        Run("click Frequency Increase Button", "key S");
        Assert.Contains("Frequency Value \"500\"", screen);
        Assert.Contains("Frequency Marker angle 288", screen);
        Run("key A", "click Frequency Decrease Button");
        Assert.Contains("Frequency Value \"125\"", screen);
        Assert.Contains("Frequency Marker" + Environment.NewLine, screen);
    }

    [Fact]
    public void ValuesStopAtTheirBounds()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        Run("key Z", "key Q", "key A");
        Assert.Contains("Masking Value \"0\"", screen);
        Assert.Contains("Level Value \"0\"", screen);
        Assert.Contains("Frequency Value \"125\"", screen);
        Assert.Contains("Masking Marker" + Environment.NewLine, screen);
        // Twenty-three rounds is more than enough: masking and level reach 110 in 22 steps of 5,
        // so the extra presses show the clamp; the angle after 22 steps, 360 − 792, wraps to 288.
        for (var i = 0; i < 23; i++)
        {
            Run("key X", "key W", "key S");
        }
        Assert.Contains("Masking Value \"110\"", screen);
        Assert.Contains("Level Value \"110\"", screen);
        Assert.Contains("Frequency Value \"8000\"", screen);
        Assert.Contains("Masking Marker angle 288", screen);
    }

    [Fact]
    public void KeysAndTogglesChooseEarAndTransducer()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        // Keys Alpha1 to Alpha4 select RT Air, RT Bone, Left Air and Left Bone, and only one
        // toggle is on at a time.
        Run("key Alpha2");
        Assert.Contains("RT Bone Toggle [on]", screen);
        Assert.Contains("Transducer \"Bone\"", screen);
        Assert.Contains("Routing \"Right\"", screen);
        Run("key Alpha3");
        Assert.Contains("Left Air Toggle [on]", screen);
        Assert.Contains("Transducer \"Phone\"", screen);
        Assert.Contains("Routing \"Left\"", screen);
        Run("key Alpha4");
        Assert.Contains("Transducer \"Bone\"", screen);
        Run("key Alpha1");
        Assert.Contains("RT Air Toggle [on]", screen);
        Assert.Contains("Routing \"Right\"", screen);
        Run("click Left Bone");
        Assert.Contains("Left Bone Toggle [on]", screen);
        Assert.DoesNotContain("RT Air Toggle [on]", screen);
        Assert.Contains("Transducer \"Bone\"", screen);
        Assert.Contains("Routing \"Left\"", screen);
    }

    [Fact]
    public void ToneShowsTheSpeakerForHalfASecondAndFlashesAtThreshold()
    {
        // The lower-case "rt air" still answers the RT Air toggle, so conduction matching here
        // ignores case.
        StartExam(Item("rt air", 125, 0, 0, 0));
        // The leading spaces and the newline tell the plain Speaker line apart from "Masking
        // Speaker".
        var speaker = "  Speaker" + Environment.NewLine;
        Run("key Space");
        Assert.Contains(speaker, screen);
        Assert.Contains("indicator: flash", screen);
        // The speaker is still shown at 0.4 seconds and gone by 0.5.
        Run("wait 0.4");
        Assert.Contains(speaker, screen);
        Run("wait 0.1");
        Assert.DoesNotContain(speaker, screen);
        Run("click Present Stimulus Button");
        Assert.Contains("indicator: flash", screen);
    }

    [Fact]
    public void ResponsesFollowTheThresholdRules()
    {
        // The first five items are reached by the S key in frequency order; the sixth is a bone
        // item of type "s".
        StartExam(Item("RT Air", 125, 10, 0, 0), Item("RT Air", 250, 10, 0, 5), Item("RT Air", 500, 10, 0, 10),
            Item("RT Air", 750, 0, 0, 5), Item("RT Air", 1000, 60, 0, 5), Item("RT Bone", 125, 10, 0, 0, "s"));
        // Level 20 against a loss of 10 with inconsistency 0 gives a flash on all 20 tones.
        Run("key W", "key W");
        Assert.Equal(20, Flashes(20));
        Run("key S");
        // The same level with inconsistency 5 gives 19 of 20, and inconsistency 10 gives 9 of 10.
        Assert.Equal(19, Flashes(20));
        Run("key S");
        Assert.Equal(9, Flashes(10));
        Run("key S");
        // A loss of 0 at level 20 gives all 20 despite inconsistency 5, and a loss of 60 gives
        // none.
        Assert.Equal(20, Flashes(20));
        Run("key S");
        Assert.Equal(0, Flashes(20));
        // Four A presses step back from 1000 through 750, 500 and 250 to 125; masking 5 against
        // the item's masking 0 then stops every flash.
        Run("key A", "key A", "key A", "key A", "key X");
        Assert.Equal(0, Flashes(5));
        // RT Bone at 125 with masking back at 0 still gives no flash, and Left Air has no matching
        // item.
        Run("key Z", "key Alpha2");
        Assert.Equal(0, Flashes(5));
        Run("key Alpha3");
        Assert.Equal(0, Flashes(5));
    }

    [Fact]
    public void HelpOpensWithF1OrHAndEscapeOnlyCloses()
    {
        StartExam(Item("RT Air", 125, 0, 0, 0));
        // F1 opens the overlay, H toggles it, and Escape only closes it, so a second Escape leaves
        // it shut.
        Run("key F1");
        Assert.Contains("Help Overlay", screen);
        Run("key H");
        Assert.DoesNotContain("Help Overlay", screen);
        Run("key H");
        Assert.Contains("Help Overlay", screen);
        Run("key Escape");
        Assert.DoesNotContain("Help Overlay", screen);
        Run("key Escape");
        Assert.DoesNotContain("Help Overlay", screen);
    }

    [Fact]
    public void ExitAsksPausesTheKeysAndQuitsFromTheCompletionForm()
    {
        File.WriteAllText("exam.xml", Exam(Item("RT Air", 125, 0, 0, 0)));
        Start();
        // Cancelling Exit before the exam starts returns to the ready overlay, with the keys still
        // inactive.
        Run("click Exit Button", "click NoButton", "key X");
        Assert.Contains("Exam Ready Overlay", screen);
        Assert.Contains("Masking Value \"0\"", screen);
        // While the confirmation is open the X key is ignored; after No it works again.
        Run("click Start Exam Button", "click Exit Button", "key X");
        Assert.Contains("Confirmation", screen);
        Assert.Contains("Masking Value \"0\"", screen);
        Run("click NoButton", "key X");
        Assert.DoesNotContain("Exam Completed Overlay", screen);
        Assert.Contains("Masking Value \"5\"", screen);
        Run("click Exit Button", "click YesButton");
        Assert.DoesNotContain("Confirmation", screen);
        Assert.Contains("ExamCompleted", screen);
        // PlayerLoop.quit is static state shared across tests; it stays false after Yes and turns
        // true only on Submit.
        Assert.False(PlayerLoop.quit);
        Run("click Submit Button");
        Assert.True(PlayerLoop.quit);
    }

    [Fact]
    public void PointerOverAButtonShowsItsCursorUntilItLeavesOrTheButtonHides()
    {
        File.WriteAllText("exam.xml", Exam(Item("RT Air", 125, 0, 0, 0)));
        Start();
        Run("hover Exit Button");
        Assert.Contains("cursor: pointer", screen);
        // A hover with no target leaves every button and brings back the system cursor.
        Run("hover");
        Assert.Contains("cursor: system", screen);
        // Clicking Start Exam hides the hovered button, which also resets the cursor.
        Run("hover Start Exam Button", "click Start Exam Button");
        Assert.Contains("cursor: system", screen);
    }

    [Fact]
    public void BrokenMissingOrUnreachableExamsLoadNothing()
    {
        // An item with only type and conduction makes loading log a NullReferenceException, and no
        // ready overlay appears.
        File.WriteAllText("exam.xml", "<exam><items><type>p</type><conduction>RT Air</conduction></items></exam>");
        Start();
        Assert.Contains("NullReferenceException", log.ToString());
        Assert.DoesNotContain("Exam Ready Overlay", screen);

        // With no exam file in the directory, neither the chooser nor the ready overlay appears.
        File.Delete("exam.xml");
        Start();
        Assert.DoesNotContain("Select Exam File Overlay", screen);
        Assert.DoesNotContain("Exam Ready Overlay", screen);

        // The body is never loaded, because the 404 status is only logged as its HTTP status line.
        var url = Serve(404, Exam(Item("RT Air", 125, 0, 0, 0)));
        Start(RuntimePlatform.WebGLPlayer);
        scene.manager.gameObject.SendMessage("LoadAudiometerFile", url);
        WaitFor(() => log.ToString().Contains("HTTP/1.1 404"));
        Assert.Contains("HTTP/1.1 404", log.ToString());
        Assert.DoesNotContain("Exam Ready Overlay", screen);
    }
}
