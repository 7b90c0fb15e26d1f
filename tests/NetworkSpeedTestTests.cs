/*
 * Runs NetworkSpeedTest, wired by Scene.SpeedTestScreen, against a SpeedTestServer that serves at
 * 1,000,000 bytes a second on a free loopback port and is closed in Dispose. The tests drive the
 * shared engine loop by hand: a first frame, then StartSpeedTest, then frames while any coroutine
 * runs. They check only labels, the needle angle and the fill, against bounds taken from the
 * server's rate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>NetworkSpeedTest as the example's scene wires it, against the local speed test server.</summary>
public class NetworkSpeedTestTests : IDisposable
{
    // About 7.63 Mbps, above the 5 at which the download test stops after its first URL.
    const int rate = 1000000;
    // Labels round to two places.
    const float rounding = 0.005f;
    readonly HttpListener listener;
    readonly string server;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own server on its own
    /// port.
    /// </summary>
    public NetworkSpeedTestTests()
    {
        int port = FreePort();
        listener = SpeedTestServer.Start(port, rate);
        server = $"127.0.0.1:{port}";
    }

    public void Dispose()
    {
        // Stops this test's server; the next test starts its own.
        listener.Close();
    }

    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The first frame, StartSpeedTest as the button presses it, then frames until the test ends.
    static NetworkSpeedTest Run(NetworkSpeedTest screen)
    {
        Engine.Frame();
        screen.StartSpeedTest();
        while (Engine.Running)
        {
            Engine.Frame();
        }
        return screen;
    }

    /// <summary>
    /// Fails unless the label ends in a space and the unit, then returns the number before the
    /// first space: "7.41 Mbps" gives 7.41.
    /// </summary>
    static float Speed(TMP_Text label, string unit)
    {
        Assert.EndsWith(" " + unit, label.text);
        return float.Parse(label.text.Split(' ')[0]);
    }

    [Fact]
    public void FirstFrameResetsTheScreen()
    {
        NetworkSpeedTest screen = Scene.SpeedTestScreen(server);
        screen.fillImage.fillAmount = 1f;
        Engine.Frame();
        Assert.Equal(new[] { "0 ms", "0 Mbps", "0 Mbps" }, new[] { screen.pingText.text, screen.downloadSpeedText.text, screen.uploadSpeedText.text });
        Assert.Equal(screen.minSpeedometerAngle, screen.speedometerNeedle.rectTransform.localRotation.eulerAngles.z);
        Assert.Equal(0f, screen.fillImage.fillAmount);
    }

    [Fact]
    public void FullRunMeasuresPingAndSpeedsWithinTheServersRate()
    {
        NetworkSpeedTest screen = Run(Scene.SpeedTestScreen(server));
        Assert.Matches(@"^\d+[.,]\d ms$", screen.pingText.text);
        // No speed can beat the server's rate: 1000000 × 8 / 1048576 ≈ 7.629 Mbps, plus the
        // label's rounding, gives 7.634.
        float most = rate * 8f / (1024 * 1024) + rounding;
        Assert.InRange(Speed(screen.downloadSpeedText, "Mbps"), 0.01f, most);
        Assert.InRange(Speed(screen.uploadSpeedText, "Mbps"), 0.01f, most);
        Assert.NotEqual(screen.minSpeedometerAngle, screen.speedometerNeedle.rectTransform.localRotation.eulerAngles.z);
    }

    [Fact]
    public void FillStandsWhereTheNeedleDoes()
    {
        NetworkSpeedTest screen = Run(Scene.SpeedTestScreen(server));
        float needle = screen.speedometerNeedle.rectTransform.localRotation.eulerAngles.z;
        Assert.True(screen.fillImage.fillAmount > 0);
        // Fill is the needle's share of the angle range, so a needle halfway between the two
        // angles gives 0.5.
        Assert.Equal((needle - screen.minSpeedometerAngle) / (screen.maxSpeedometerAngle - screen.minSpeedometerAngle), screen.fillImage.fillAmount, 4);
    }

    [Fact]
    public void DownloadUrlAnswering404IsPassedOver()
    {
        NetworkSpeedTest screen = Scene.SpeedTestScreen(server);
        // The server answers 404 to a path that is not a number; the second URL, /500000, still
        // gives a speed.
        screen.downloadTestUrls[0] = $"http://{server}/missing";
        Assert.True(Speed(Run(screen).downloadSpeedText, "Mbps") > 0);
    }

    [Fact]
    public void EveryLineFailsWithNothingListening()
    {
        // A fresh free port has no server behind it, so every request fails to connect.
        NetworkSpeedTest screen = Run(Scene.SpeedTestScreen($"127.0.0.1:{FreePort()}"));
        Assert.Equal(new[] { "Failed", "Failed", "Failed" }, new[] { screen.pingText.text, screen.downloadSpeedText.text, screen.uploadSpeedText.text });
    }

    // The upload's speed lies between a quarter of the server's rate and the rate, in that unit.
    [Theory]
    [InlineData(NetworkSpeedTest.SpeedUnit.Kbps, "Kbps", rate * 8f / 1024)]
    [InlineData(NetworkSpeedTest.SpeedUnit.MBps, "MB/s", rate / 1048576f)]
    public void SpeedsAreShownInTheChosenUnit(NetworkSpeedTest.SpeedUnit unit, string name, float most)
    {
        NetworkSpeedTest screen = Scene.SpeedTestScreen(server);
        screen.speedUnit = unit;
        Run(screen);
        Speed(screen.downloadSpeedText, name);
        // For Kbps the most is 7812.5, so the upload must land between 1953.125 and 7812.505.
        Assert.InRange(Speed(screen.uploadSpeedText, name), most / 4, most + rounding);
    }

    [Fact]
    public void StartSpeedTestWhileTestingIsIgnored()
    {
        NetworkSpeedTest screen = Scene.SpeedTestScreen(server);
        Engine.Frame();
        screen.StartSpeedTest();
        // Frames until the ping label leaves its reset text, so the test is under way when the
        // button is pressed again.
        while (screen.pingText.text == "0 ms")
        {
            Engine.Frame();
        }
        screen.StartSpeedTest();
        Assert.NotEqual("0 ms", screen.pingText.text);
        // Lets the running test finish, since a coroutine left behind would keep Engine.Running
        // true in the next test.
        while (Engine.Running)
        {
            Engine.Frame();
        }
    }
}
