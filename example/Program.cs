// The program's start: the scene as the Windows player, or with --webgl URL as the WebGL player whose page
// hands it URL; then one typed command a line until the end of input or Application.Quit.
using System;
using UnityEngine;

class Program
{
    static void Main(string[] args)
    {
        var webgl = args.Length == 2 && args[0] == "--webgl";
        var scene = new ExamScene(webgl ? RuntimePlatform.WebGLPlayer : RuntimePlatform.WindowsPlayer);
        var screen = scene.Execute("");
        if (webgl)
        {
            // The page's SendMessage, which reaches private methods.
            scene.manager.gameObject.SendMessage("LoadAudiometerFile", args[1]);
        }
        Console.Write(screen);
        string line;
        while (!PlayerLoop.quit && (line = Console.ReadLine()) != null)
        {
            try
            {
                Console.Write(scene.Execute(line));
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
    }
}
