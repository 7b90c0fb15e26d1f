using UnityEngine;
using Xunit;

/// <summary>NetworkSpeedTest as the example's scene wires it.</summary>
public class NetworkSpeedTestTests
{
    [Fact]
    public void FirstFrameResetsTheScreen()
    {
        NetworkSpeedTest screen = Scene.SpeedTestScreen("127.0.0.1:1");
        screen.fillImage.fillAmount = 1f;
        Engine.Frame();
        Assert.Equal(new[] { "0 ms", "0 Mbps", "0 Mbps" }, new[] { screen.pingText.text, screen.downloadSpeedText.text, screen.uploadSpeedText.text });
        Assert.Equal(screen.minSpeedometerAngle, screen.speedometerNeedle.rectTransform.localRotation.eulerAngles.z);
        Assert.Equal(0f, screen.fillImage.fillAmount);
    }
}
