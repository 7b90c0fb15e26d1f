/*
 * Runs a three-stage connection test started by StartSpeedTest. RunCompleteSpeedTest chains the
 * ping, download and upload coroutines, and each stage waits for the one before it to finish. Each
 * stage times UnityWebRequest calls with Time.time and turns bytes per second into the chosen
 * SpeedUnit through ConvertSpeed. It then writes the result to its TMP label, and download results
 * also move the needle and fill image through UpdateSpeedometer. The isTesting flag stays set for
 * the whole chain and blocks a second run from starting while one is in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using TMPro;

public class NetworkSpeedTest : MonoBehaviour
{
    [Header("UI References")]
    public TMP_Text pingText;
    public TMP_Text downloadSpeedText;
    public TMP_Text uploadSpeedText;

    /// <summary>
    /// Rotated about Z by ResetUI and UpdateSpeedometer, within the range set by the two angle
    /// fields below.
    /// </summary>
    public Image speedometerNeedle;
    public Image fillImage;
    /// <summary>
    /// Angle reached at the dial's full-scale speed; with the defaults the needle sweeps from +90
    /// at zero to -90 at full scale.
    /// </summary>
    public float maxSpeedometerAngle = -90f;
    public float minSpeedometerAngle = 90f;

    /// <summary>
    /// Servers are tried in order until one measured speed exceeds 5 in the chosen unit; slower
    /// results let the next URL run.
    /// </summary>
    [Header("Test Configuration")]
    public string[] downloadTestUrls = new string[] {
        "http://speedtest.ftp.otenet.gr/files/test1Mb.db",
        "http://ipv4.download.thinkbroadband.com/5MB.zip",
        "http://speedtest.tele2.net/5MB.zip"
    };

    public string uploadTestUrl = "https://httpbin.org/post";
    public string pingUrl = "https://www.google.com";
    /// <summary>
    /// Number of HEAD requests whose times are averaged; zero or less skips the loop and shows
    /// Failed.
    /// </summary>
    public int pingTestCount = 4;

    [Header("Speed Display")]
    public SpeedUnit speedUnit = SpeedUnit.Mbps;

    public enum SpeedUnit
    {
        Kbps,
        Mbps,
        MBps
    }

    /// <summary>
    /// Final results in the chosen unit, written by the test coroutines; ping is in milliseconds
    /// and stays -1 after a run with no successful attempt.
    /// </summary>
    private float currentDownloadSpeed = 0f;
    private float currentUploadSpeed = 0f;
    private float currentPing = 0f;
    /// <summary>
    /// True from the start of RunCompleteSpeedTest until its last line.
    /// </summary>
    private bool isTesting = false;

    void Start()
    {
        ResetUI();
    }

    /// <summary>
    /// Labels reset with a fixed "Mbps" suffix whatever speedUnit is; the needle returns to
    /// minSpeedometerAngle and the fill empties.
    /// </summary>
    void ResetUI()
    {
        pingText.text = "0 ms";
        downloadSpeedText.text = "0 Mbps";
        uploadSpeedText.text = "0 Mbps";
        speedometerNeedle.rectTransform.localRotation = Quaternion.Euler(0f, 0f, minSpeedometerAngle);
        fillImage.fillAmount = 0f;
    }

    /// <summary>
    /// Public entry point; calls made while a run is in progress are ignored.
    /// </summary>
    public void StartSpeedTest()
    {
        if (!isTesting)
        {
            ResetUI();
            StartCoroutine(RunCompleteSpeedTest());
        }
    }

    /// <summary>
    /// Each yield return StartCoroutine suspends until the child coroutine ends, so the three
    /// stages never overlap.
    /// </summary>
    IEnumerator RunCompleteSpeedTest()
    {
        isTesting = true;

        Debug.Log("Testing Ping...");
        yield return StartCoroutine(TestPing());

        Debug.Log("Testing Download Speed...");
        yield return StartCoroutine(TestDownloadSpeed());

        Debug.Log("Testing Upload Speed...");
        yield return StartCoroutine(TestUploadSpeed());

        Debug.Log("Test Complete!");
        isTesting = false;
    }

    IEnumerator TestPing()
    {
        currentPing = -1f; // Reset ping value

        float totalTime = 0f;
        int successfulTests = 0;

        for (int i = 0; i < pingTestCount; i++)
        {
            // Time.time advances once per frame, so each measured round trip is rounded to frame
            // boundaries and includes the wait until the frame where the request completes.
            float startTime = Time.time;

            using (UnityWebRequest request = UnityWebRequest.Head(pingUrl))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    // Example: a start at 10.00 s with completion seen at 10.05 s gives 50 ms.
                    float pingTime = (Time.time - startTime) * 1000f; // Convert to milliseconds
                    totalTime += pingTime;
                    successfulTests++;

                    // Update UI with individual ping time
                    pingText.text = $"{pingTime:F0} ms";
                }
                else
                {
                    Debug.LogWarning($"Ping test {i + 1} failed: {request.error}");
                }
            }

            if (i < pingTestCount - 1)
            {
                yield return new WaitForSeconds(0.5f); // Wait between ping tests
            }
        }

        // Only successful attempts enter the average: 40, 60 and 80 ms with one failure give 60.0
        // ms.
        if (successfulTests > 0)
        {
            currentPing = totalTime / successfulTests;
            pingText.text = $"{currentPing:F1} ms";
        }
        else
        {
            pingText.text = "Failed";
        }
    }

    IEnumerator TestDownloadSpeed()
    {
        currentDownloadSpeed = 0f;
        float bestSpeed = 0f;
        bool anySuccess = false;

        foreach (string url in downloadTestUrls)
        {
            bool testCompleted = false;
            float testSpeed = 0f;

            // The lambdas write into captured locals; the success flag only marks completion, so a
            // failed server is filtered out because testSpeed stays 0.
            yield return StartCoroutine(DownloadTestRoutine(url, (bool success) =>
            {
                testCompleted = true;
            }, (float speed) =>
            {
                testSpeed = speed;
            }));

            // The label and dial keep the best finished result, overwriting the live readings that
            // DownloadTestRoutine shows during each transfer.
            if (testCompleted && testSpeed > 0f)
            {
                anySuccess = true;
                if (testSpeed > bestSpeed)
                {
                    bestSpeed = testSpeed;
                    currentDownloadSpeed = testSpeed;
                    UpdateDownloadSpeedUI(testSpeed);
                    UpdateSpeedometer(testSpeed);
                }
            }

            // Stop once a fast enough result has been measured
            if (bestSpeed > 5.0f) break;
        }

        if (!anySuccess)
        {
            downloadSpeedText.text = "Failed";
        }
    }

    /// <summary>
    /// Downloads the URL fully into memory and shows a live speed roughly every 0.3 s. It then
    /// reports the whole-transfer average through onSpeedCalculated before calling
    /// onComplete(true). If the request fails or takes 0.1 s or less, only onComplete(false) is
    /// called.
    /// </summary>
    IEnumerator DownloadTestRoutine(string url, Action<bool> onComplete, Action<float> onSpeedCalculated)
    {
        float startTime = Time.time;

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // Add download handler for progress tracking
            request.downloadHandler = new DownloadHandlerBuffer();

            // Start the request
            var operation = request.SendWebRequest();

            // Update UI during download
            float lastUpdateTime = startTime;
            float lastDownloaded = 0;

            while (!operation.isDone)
            {
                if (Time.time - lastUpdateTime > 0.3f) // Update every 300ms
                {
                    if (request.downloadedBytes > 0)
                    {
                        // Example in Mbps: 393216 bytes over 0.3 s is 1310720 bytes per second,
                        // which ConvertSpeed turns into 10 Mbps.
                        float elapsedTime = Time.time - lastUpdateTime;
                        float downloadedBytesSinceLastUpdate = request.downloadedBytes - lastDownloaded;
                        float instantSpeed = downloadedBytesSinceLastUpdate / elapsedTime;

                        // Convert to selected unit
                        instantSpeed = ConvertSpeed(instantSpeed, speedUnit);
                        UpdateDownloadSpeedUI(instantSpeed);
                        UpdateSpeedometer(instantSpeed);
                    }

                    // The baseline moves every 0.3 s even when nothing has arrived yet, so each
                    // reading covers only its own interval.
                    lastUpdateTime = Time.time;
                    lastDownloaded = request.downloadedBytes;
                }
                yield return null;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                // The total includes connection setup, so this average is usually lower than the
                // live readings; 5242880 bytes in 4 s gives 10 Mbps.
                float totalTime = Time.time - startTime;
                if (totalTime > 0.1f) // Avoid division by zero
                {
                    float bytesPerSecond = request.downloadedBytes / totalTime;
                    float speed = ConvertSpeed(bytesPerSecond, speedUnit);

                    onSpeedCalculated?.Invoke(speed);
                    onComplete?.Invoke(true);
                }
                else
                {
                    onComplete?.Invoke(false);
                }
            }
            else
            {
                Debug.LogWarning($"Download test failed for {url}: {request.error}");
                onComplete?.Invoke(false);
            }
        }
    }

    /// <summary>
    /// Posts 512 KiB of random bytes to uploadTestUrl and times the whole request, including the
    /// wait for the response body.
    /// </summary>
    IEnumerator TestUploadSpeed()
    {
        currentUploadSpeed = 0f;

        // Create test data (512KB)
        byte[] testData = new byte[512 * 1024];
        new System.Random().NextBytes(testData);

        float startTime = Time.time;

        using (UnityWebRequest request = new UnityWebRequest(uploadTestUrl, "POST"))
        {
            // Add upload and download handlers
            request.uploadHandler = new UploadHandlerRaw(testData);
            request.downloadHandler = new DownloadHandlerBuffer();

            // Set headers
            request.SetRequestHeader("Content-Type", "application/octet-stream");

            // Start the request
            var operation = request.SendWebRequest();

            // Update UI during upload
            float lastUpdateTime = startTime;
            float lastUploaded = 0;

            while (!operation.isDone)
            {
                if (Time.time - lastUpdateTime > 0.3f) // Update every 300ms
                {
                    if (request.uploadedBytes > 0)
                    {
                        // Here the baseline moves only after some bytes have gone out, so the
                        // first reading's interval starts at the request start.
                        float elapsedTime = Time.time - lastUpdateTime;
                        float uploadedBytesSinceLastUpdate = request.uploadedBytes - lastUploaded;
                        float instantSpeed = uploadedBytesSinceLastUpdate / elapsedTime;

                        // Convert to selected unit
                        instantSpeed = ConvertSpeed(instantSpeed, speedUnit);
                        UpdateUploadSpeedUI(instantSpeed);

                        lastUpdateTime = Time.time;
                        lastUploaded = request.uploadedBytes;
                    }
                }
                yield return null;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                float totalTime = Time.time - startTime;
                if (totalTime > 0.1f) // Avoid division by zero
                {
                    // Uses the payload size, not uploadedBytes: 524288 bytes in 2 s is 262144
                    // bytes per second, which is 2 Mbps.
                    float bytesPerSecond = testData.Length / totalTime;
                    float speed = ConvertSpeed(bytesPerSecond, speedUnit);

                    currentUploadSpeed = speed;
                    UpdateUploadSpeedUI(speed);
                }
                else
                {
                    // Results of 0.1 s or less are not converted, which avoids dividing by a
                    // near-zero time.
                    uploadSpeedText.text = "Too fast to measure";
                }
            }
            else
            {
                Debug.LogWarning($"Upload test failed: {request.error}");
                uploadSpeedText.text = "Failed";
            }
        }
    }

    /// <summary>
    /// Uses binary multiples, 1024 and 1048576, with 8 bits per byte; any unit outside the three
    /// cases returns the input unchanged.
    /// </summary>
    float ConvertSpeed(float bytesPerSecond, SpeedUnit unit)
    {
        switch (unit)
        {
            case SpeedUnit.Kbps:
                return (bytesPerSecond * 8) / 1024; // bytes to kilobits
            case SpeedUnit.Mbps:
                return (bytesPerSecond * 8) / (1024 * 1024); // bytes to megabits
            case SpeedUnit.MBps:
                return bytesPerSecond / (1024 * 1024); // bytes to megabytes
            default:
                return bytesPerSecond;
        }
    }

    /// <summary>
    /// Suffix appended by both label updaters; MBps is shown as "MB/s".
    /// </summary>
    string GetSpeedUnitString()
    {
        switch (speedUnit)
        {
            case SpeedUnit.Kbps: return "Kbps";
            case SpeedUnit.Mbps: return "Mbps";
            case SpeedUnit.MBps: return "MB/s";
            default: return "bps";
        }
    }

    void UpdateDownloadSpeedUI(float speed)
    {
        downloadSpeedText.text = $"{speed:F2} {GetSpeedUnitString()}";
    }

    void UpdateUploadSpeedUI(float speed)
    {
        uploadSpeedText.text = $"{speed:F2} {GetSpeedUnitString()}";
    }

    /// <summary>
    /// Maps speed linearly onto the dial, with full scale at 100 in whatever unit is selected, and
    /// values above that stay pinned at the end. Example: 50 normalizes to 0.5, which gives an
    /// angle of 0 with the default angles and a half-full fill.
    /// </summary>
    void UpdateSpeedometer(float speed)
    {
        // Assume maximum speed is 100 Mbps for speedometer calculations
        float maxCalculationSpeed = 100f;

        // Convert speed to 0-1 range
        float normalizedSpeed = Mathf.Clamp01(speed / maxCalculationSpeed);

        // Calculate needle rotation between the min and max angles
        float angle = Mathf.Lerp(minSpeedometerAngle, maxSpeedometerAngle, normalizedSpeed);
        speedometerNeedle.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);

        // The fill follows the needle: the same normalized speed
        fillImage.fillAmount = normalizedSpeed;
    }
}
