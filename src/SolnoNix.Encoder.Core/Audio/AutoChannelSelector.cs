namespace SolnoNix.Encoder.Core.Audio
{
    /// <summary>
    /// Tracks which channels of a multichannel capture device are worth keeping
    /// when broadcasting.  Mixers routinely expose many inputs, but most inputs
    /// are unused and only add hum and crosstalk.
    ///
    /// A channel earns its place the moment it carries a signal close enough to
    /// the loudest channel.  A channel that has been quiet for
    /// <see cref="HoldSeconds"/> while something else is on air stops being active.
    /// </summary>
    public sealed class AutoChannelSelector
    {
        /// <summary>Floor below which a channel is silence by definition.</summary>
        public const double FloorDb = -60;

        /// <summary>
        /// A channel counts only if it is within this many dB of the loudest
        /// channel.  Crosstalk and noise floors ride along on every channel of a
        /// shared bus at some small fraction of the real signal, so "nonzero" is
        /// nowhere near a sufficient test.
        /// </summary>
        public const double RelativeDb = 25;

        /// <summary>
        /// How long a quiet channel is kept before it stops earning its place.
        /// </summary>
        public const double HoldSeconds = 5;

        private readonly double[] _secondsSinceSignal;
        private readonly bool[] _active;

        public AutoChannelSelector(int channels)
        {
            _secondsSinceSignal = new double[channels];
            _active = new bool[channels];
            // Nothing has been observed yet, so nothing has been measured yet.  Start
            // open rather than closed; the first observations narrow it.
            System.Array.Fill(_active, true);
        }

        public int Channels => _active.Length;

        /// <summary>Whether the channel is currently carrying the broadcast.</summary>
        public bool IsActive(int channel) => _active[channel];

        /// <summary>Channels carrying the broadcast (diagnostics).</summary>
        public int ActiveCount => System.Linq.Enumerable.Count(_active, a => a);

        /// <summary>
        /// Account for one chunk of audio.  <paramref name="rms"/> holds one value
        /// per channel (0 = digital silence); <paramref name="seconds"/> is how
        /// long the chunk lasted.
        /// </summary>
        public void Observe(System.ReadOnlySpan<double> rms, double seconds)
        {
            // -200 dB stands for digital silence, well below FloorDb, so a silent channel never
            // counts as the loudest or as present.
            double loudest = -200;
            var db = new double[_active.Length];
            for (int c = 0; c < db.Length; c++)
            {
                // Any RMS at or below 1e-9 is treated as silence, which also keeps Log10 away from
                // zero. Example: rms 0.1 gives -20 dB and rms 0.001 gives -60 dB.
                db[c] = rms[c] > 1e-9 ? 20 * System.Math.Log10(rms[c]) : -200;
                loudest = System.Math.Max(loudest, db[c]);
            }

            // Nothing on any channel is not evidence against any of them.  When the
            // bus is silent (mic off, capture stopped, quiet room) the relative test
            // below would otherwise mark every channel dead at once.  The hold clock
            // therefore simply does not advance here; a channel must be observed
            // quiet while something else is on air before it falls out.
            if (loudest < FloorDb)
                return;

            for (int c = 0; c < db.Length; c++)
            {
                // A channel must clear both the absolute floor and the relative window. Example:
                // with the loudest at -10 dB, a channel at -30 dB is present and one at -40 dB is
                // not.
                bool present = db[c] >= FloorDb && db[c] >= loudest - RelativeDb;
                if (present)
                {
                    // Any signal at all restarts the hold clock in full and brings the channel
                    // back at once.
                    _secondsSinceSignal[c] = 0;
                    _active[c] = true;
                }
                else
                {
                    _secondsSinceSignal[c] += seconds;
                    // The clock adds up chunk lengths, so a channel drops out only after five
                    // seconds of being observed quiet while the bus is live. Silent-bus chunks are
                    // not counted.
                    if (_secondsSinceSignal[c] >= HoldSeconds)
                        _active[c] = false;
                }
            }
        }

    }
}
