using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does the engine's part, as a scene would: builds the speed test screen and a marquee, presses
/// StartSpeedTest once and prints what the screens show.
/// Usage: Example [marquee text] [server address, 127.0.0.1:8080 unless given].
/// </summary>
public static class Scene
{
    // The marquee's parent is this wide.
    public const float parentWidth = 200f;

    public static NetworkSpeedTest SpeedTestScreen(string server)
    {
        NetworkSpeedTest screen = new NetworkSpeedTest
        {
            pingText = new TMP_Text(),
            downloadSpeedText = new TMP_Text(),
            uploadSpeedText = new TMP_Text(),
            speedometerNeedle = new Image(),
            fillImage = new Image()
        };
        // Every request goes to the given server: GET /N answers N bytes.
        screen.pingUrl = $"http://{server}/";
        screen.downloadTestUrls = new[] { $"http://{server}/1000000", $"http://{server}/500000" };
        screen.uploadTestUrl = $"http://{server}/upload";
        return screen;
    }

    public static (MarqueeText marquee, RectTransform label) Marquee(string text)
    {
        MarqueeText marquee = new MarqueeText();
        RectTransform label = new RectTransform();
        // Serialized private fields are set as scene loading sets them.
        Set(marquee, "tmpText", new TMP_Text { text = text });
        Set(marquee, "textRect", label);
        Set(marquee, "parentRect", new RectTransform { rect = new Rect { width = parentWidth } });
        return (marquee, label);
    }

    static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    static void Main(string[] args)
    {
        NetworkSpeedTest screen = SpeedTestScreen(args.Length > 1 ? args[1] : "127.0.0.1:8080");
        (MarqueeText marquee, RectTransform label) = Marquee(args.Length > 0 ? args[0] : "Network speed test");

        Engine.Frame();
        // As the screen's button would.
        screen.StartSpeedTest();
        string shown = null;
        do
        {
            Engine.Frame();
            string now = $"ping {screen.pingText.text} | download {screen.downloadSpeedText.text} | upload {screen.uploadSpeedText.text}"
                + $" | needle {screen.speedometerNeedle.rectTransform.localRotation.eulerAngles.z:F1} | fill {screen.fillImage.fillAmount:F3}";
            if (now != shown)
            {
                Console.WriteLine(now);
                shown = now;
            }
        }
        while (Engine.Running);

        marquee.UpdateScrollSetup();
        for (float end = Time.time + 3f, next = Time.time; Time.time < end; Engine.Frame())
        {
            if (Time.time >= next)
            {
                Console.WriteLine($"marquee x {label.anchoredPosition.x:F1}");
                next += 0.5f;
            }
        }
    }
}
