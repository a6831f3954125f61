// Stand-in for LibAtrac9, which no package registry serves: only what GameMusic calls.
// Initialize reads the real four ATRAC9 config bytes and derives the superframe figures from
// them; a whole ATRAC9 decoder would outgrow its one caller, so Decode gives silence.
namespace LibAtrac9;

public sealed class Atrac9Config
{
    public int SuperframeSamples { get; init; }
    public int ChannelCount { get; init; }
    public int SuperframeBytes { get; init; }
}

public sealed class Atrac9Decoder
{
    // Frame length in samples, as a power of two, by sample-rate index.
    static readonly int[] FramePower = [6, 6, 7, 7, 7, 8, 8, 8, 6, 6, 7, 7, 7, 8, 8, 8];
    // Channels by channel-configuration index: mono, dual mono, stereo, 5.1, 7.1, quad.
    static readonly int[] Channels = [1, 2, 2, 6, 8, 4];

    public Atrac9Config Config { get; private set; } = new();

    /// <summary>Byte 0 is the sync 0xFE; then 4 bits sample-rate index, 3 bits channel
    /// configuration, 1 reserved bit, 11 bits frame size less one, 2 bits superframe index.</summary>
    public void Initialize(byte[] config)
    {
        if (config.Length != 4 || config[0] != 0xFE)
            throw new InvalidDataException("not an ATRAC9 config");
        uint bits = (uint)(config[1] << 16 | config[2] << 8 | config[3]);
        int rate = (int)(bits >> 20), channelConfig = (int)(bits >> 17) & 7;
        int frameBytes = (int)(bits >> 5 & 0x7FF) + 1, superframe = (int)(bits >> 3) & 3;
        if ((bits >> 16 & 1) != 0 || channelConfig >= Channels.Length)
            throw new InvalidDataException("bad ATRAC9 config");
        Config = new Atrac9Config
        {
            SuperframeSamples = (1 << FramePower[rate]) << superframe,
            ChannelCount = Channels[channelConfig],
            SuperframeBytes = frameBytes << superframe,
        };
    }

    /// <summary>Silence: the stand-in decodes no audio.</summary>
    public void Decode(byte[] superframe, short[][] pcm)
    {
        foreach (var channel in pcm) Array.Clear(channel);
    }
}
