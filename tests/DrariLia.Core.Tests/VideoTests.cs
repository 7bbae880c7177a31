/*
 * Tests capture-setting validation and encoding estimates, point mapping into letterboxed video,
 * and the byte framing used to move video, bitmaps, workspace packets and microphone audio. Each
 * helper is driven with hand-built values or byte arrays, and the expected bytes show the exact
 * wire layout.
 */
using System.Buffers.Binary;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void ValidateRefusesEachBrokenSetting()
    {
        new SessionConfiguration().Validate();
        // Application panels pass only with a window ID and a size at least as large as this one.
        new SessionConfiguration { Selection = "appPanels", WindowID = 4, Size = new(2400, 1280) }.Validate();
        string Error(SessionConfiguration c) => Assert.Throws<ArgumentException>(c.Validate).Message;
        // 479 is just below the smallest accepted width or height, and 5120 × 2880 is above the
        // largest.
        Assert.StartsWith("Width and height", Error(new() { Size = new(479, 800) }));
        Assert.StartsWith("Width and height", Error(new() { Size = new(5120, 2880) }));
        Assert.Equal("This frame rate is not supported.", Error(new() { FramesPerSecond = 25 }));
        // NaN must fail the 0.25–24 range check.
        Assert.Equal("Bitrate must be 0.25–24 Mbps.", Error(new() { CustomBitRateMbps = double.NaN }));
        Assert.Equal("Choose a desktop or window.", Error(new() { Selection = "window" }));
        // The same panel request at 1920 × 1080 is refused while 2400 × 1280 passes.
        Assert.StartsWith("App Windows only", Error(new() { Selection = "appPanels", WindowID = 4, Size = new(1920, 1080) }));
        Assert.Equal("Invalid quality settings.", Error(new() { VideoScale = "double" }));
        Assert.All(ResolutionPresets.Desktop, p => Assert.True(p.Size.IsValid));
        // The text form puts two spaces before the size and a "·" before the label.
        Assert.Equal("Mac display  4480 × 2520 · 24-inch iMac", ResolutionPresets.Desktop[^1].ToString());
    }

    [Fact]
    public void EncodingScalesDownAndEstimatesBitRate()
    {
        // Defaults scale a 2560 × 1440 source to 1280 × 720, and the estimated bitrate is three
        // times its 921,600 pixels.
        Assert.Equal(new EncodingInfo("h264", 1280, 720, 2_764_800), new SessionConfiguration().Encoding(2560, 1440));
        // A custom bitrate is used as given, and threeQuarters of 1366 × 768 gives 1024.5 × 576,
        // which becomes 1024 × 576.
        Assert.Equal(new EncodingInfo("h264", 1024, 576, 8_000_000),
            new SessionConfiguration { Size = new(1920, 1080), Quality = "custom", VideoScale = "threeQuarters", CustomBitRateMbps = 8 }.Encoding(1366, 768));
        // The economy estimate for 640 × 480 at 10 fps is 250,000, the 0.25 Mbps lower bound.
        Assert.Equal(250_000, new SessionConfiguration { Quality = "economy", FramesPerSecond = 10 }.Encoding(640, 480).TargetBitRate);
    }

    [Fact]
    public void PointsMapIntoTheLetterboxedVideo()
    {
        // 1920 × 1080 fitted into 1000 × 1000 is 562.5 high with 218.75-tall bands above and
        // below; the centre maps to (0.5, 0.5).
        Assert.Equal((0.5, 0.5), VideoGeometry.Normalize(500, 500, 1920, 1080, 1000, 1000));
        // y = 100 falls in the top band, so it maps to null, or to 0.0 when clamped.
        Assert.Null(VideoGeometry.Normalize(500, 100, 1920, 1080, 1000, 1000));
        Assert.Equal((0.5, 0.0), VideoGeometry.Normalize(500, 100, 1920, 1080, 1000, 1000, clamp: true));
        Assert.Null(VideoGeometry.Normalize(double.NaN, 1, 1, 1, 1, 1));
    }
}

public class FramingTests
{
    [Fact]
    public void AnnexBSplitsAtDelimiters()
    {
        var units = new AnnexBAccessUnits();
        byte[] stream = [0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x65, 1, 2, 0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x41, 7];
        // Only the first access unit comes out; the second stays buffered until another delimiter
        // arrives or a flush. Each three-byte start code comes out as a four-byte one.
        var first = units.Append(stream).ToArray();
        Assert.Equal([new byte[] { 0, 0, 0, 1, 9, 0xF0, 0, 0, 0, 1, 0x65, 1, 2 }], first);
        Assert.Equal([new byte[] { 0, 0, 0, 1, 9, 0xF0, 0, 0, 0, 1, 0x41, 7 }], units.Append([], flush: true).ToArray());
    }

    [Fact]
    public async Task AviFramesRoundTripWithPadding()
    {
        var pipe = new MemoryStream();
        await AviVideoPipe.WriteHeader(pipe);
        await AviVideoPipe.WriteFrame(pipe, [1, 2, 3]);
        // Frames of odd and even length both read back at their exact length.
        await AviVideoPipe.WriteFrame(pipe, [4, 5]);
        pipe.Position = 0;
        await AviVideoPipe.ReadHeader(pipe);
        Assert.Equal(new byte[] { 1, 2, 3 }, await AviVideoPipe.ReadFrame(pipe));
        Assert.Equal(new byte[] { 4, 5 }, await AviVideoPipe.ReadFrame(pipe));
        // An empty frame and a RIFF header of another form type are both refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => AviVideoPipe.WriteFrame(new MemoryStream(), []));
        await Assert.ThrowsAsync<InvalidDataException>(() => AviVideoPipe.ReadHeader(new MemoryStream("RIFF\0\0\0\0WAVE"u8.ToArray())));
    }

    [Fact]
    public async Task BmpReadsTheWholeFileAndRefusesBadHeaders()
    {
        // A 58-byte bitmap: file size 58 at offset 2, pixel data at 54, width 1, height −1 for
        // top-down rows, last byte 7.
        var bitmap = new byte[58];
        "BM"u8.CopyTo(bitmap);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(2), 58);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(18), 1);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(22), -1);
        bitmap[57] = 7;
        // Read returns the whole file through its last byte, so the size field decides how much is
        // read.
        Assert.Equal(bitmap, await BmpStream.Read(new MemoryStream(bitmap)));
        // A height of zero makes the header invalid.
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(22), 0);
        await Assert.ThrowsAsync<InvalidDataException>(() => BmpStream.Read(new MemoryStream(bitmap)));
    }

    [Fact]
    public async Task WorkspacePrefixesInputWakesAndMicrophoneFrames()
    {
        // Video prefixes the generation as four big-endian bytes.
        var packet = RemoteWorkspaces.Video([1, 2], 7);
        Assert.Equal(new byte[] { 0, 0, 0, 7, 1, 2 }, packet);
        Assert.Equal(7u, RemoteWorkspaces.Generation(packet));
        Assert.Equal(new byte[] { 1, 2 }, RemoteWorkspaces.Payload(packet, 7));
        // Payload gives null when the packet's generation differs from the expected one.
        Assert.Null(RemoteWorkspaces.Payload(packet, 8));
        // Generation 0 is refused both when reading a packet and when building one.
        Assert.Null(RemoteWorkspaces.Generation([0, 0, 0, 0, 1]));
        Assert.Throws<ArgumentOutOfRangeException>(() => RemoteWorkspaces.Video([1], 0));

        var refresh = new InputVideoRefresh();
        // Two notifications are used up by one wait, so the next wait blocks until the token
        // cancels it after 100 ms.
        refresh.NotifyInput(); refresh.NotifyInput();
        Assert.True(refresh.Active);
        await refresh.WaitForInput(CancellationToken.None);
        using var none = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await refresh.WaitForInput(none.Token));

        // A 9600-byte microphone frame is accepted; a 3-byte or empty frame is not.
        Assert.True(RemoteAudioFormat.ValidMicrophone(new byte[9600]));
        Assert.False(RemoteAudioFormat.ValidMicrophone(new byte[3]));
        Assert.False(RemoteAudioFormat.ValidMicrophone([]));
    }
}
