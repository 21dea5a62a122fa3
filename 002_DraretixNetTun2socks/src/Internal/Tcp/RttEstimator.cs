namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// RFC 6298 retransmission-timeout estimator driven by Karn-safe round-trip samples supplied by the
/// caller. SRTT and RTTVAR are maintained with the standard alpha=1/8, beta=1/4, K=4 gains and a clock
/// granularity G of 1 ms; the RTO is rounded to the millisecond tick and clamped into
/// [<c>minRtoMs</c>, <c>maxRtoMs</c>]. The caller owns the retransmission timer; this class only owns
/// the RTO value.
/// </summary>
/// <remarks>
/// First sample: SRTT = R, RTTVAR = R/2, RTO = SRTT + max(G, 4*RTTVAR) (RFC 6298 2.2). Subsequent: per
/// RFC 6298 2.3 the order matters and is followed exactly: RTTVAR is updated FIRST from the existing
/// SRTT (RTTVAR = (1-beta)*RTTVAR + beta*|SRTT - R|) and THEN SRTT (SRTT = (1-alpha)*SRTT + alpha*R), so
/// the variation term is built against the old SRTT. No minimum is applied to the variation term.
/// The RTO is never derived before the first sample.
/// </remarks>
internal sealed class RttEstimator
{
    // RFC 6298 smoothing gains.
    private const double Alpha = 1.0 / 8.0;   // SRTT gain.
    private const double Beta = 1.0 / 4.0;   // RTTVAR gain.
    private const int K = 4;     // Variance multiplier in SRTT + K*RTTVAR.

    private readonly int _minRtoMs;
    private readonly int _maxRtoMs;

    private double _srttMs;
    private double _rttvarMs;
    private bool _seeded;

    /// <summary>Creates an estimator with the seed RTO and clamp bounds (all in milliseconds).</summary>
    public RttEstimator(int initialRtoMs = 1000, int minRtoMs = 200, int maxRtoMs = 60000)
    {
        // A zero or negative seed RTO would let the retransmission timer fire at once before the
        // first sample.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialRtoMs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(minRtoMs);
        // minRtoMs must not exceed maxRtoMs, otherwise Math.Clamp throws later on every sample.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRtoMs, minRtoMs);

        _minRtoMs = minRtoMs;
        _maxRtoMs = maxRtoMs;
        RtoMs = initialRtoMs;
    }

    /// <summary>Current retransmission timeout in milliseconds, clamped to [minRtoMs, maxRtoMs].</summary>
    public int RtoMs { get; private set; }

    /// <summary>Folds a clean round-trip measurement into SRTT/RTTVAR and recomputes the RTO.</summary>
    public void Sample(int rttMs)
    {
        // A zero sample is accepted. The floor of 1 on the variance term keeps the RTO above SRTT
        // even then.
        if (rttMs < 0) return; // Defensive: drop nonsense measurements without disturbing state.

        if (!_seeded)
        {
            // RFC 6298 2.2: seed directly.
            _srttMs = rttMs;
            // Example: a first sample of 100 ms gives RTTVAR 50 and an RTO of 100 + 200 = 300,
            // which the default clamp lets through.
            _rttvarMs = rttMs / 2.0;
            _seeded = true;
        }
        else
        {
            // RFC 6298 2.3: RTTVAR first, from the EXISTING SRTT (|SRTT - R| uses the old SRTT), then
            // SRTT. Do not reorder or fold the min into the variation term.
            _rttvarMs = ((1 - Beta) * _rttvarMs) + (Beta * Math.Abs(_srttMs - rttMs));
            // Example: SRTT 100, RTTVAR 50, R 180 gives RTTVAR 0.75*50 + 0.25*80 = 57.5, then SRTT
            // 110, so RTO = round(110 + 230) = 340.
            _srttMs = ((1 - Alpha) * _srttMs) + (Alpha * rttMs);
        }

        // G is taken as 1 ms on a millisecond tick. Round then clamp.
        var variance = Math.Max(1.0, K * _rttvarMs);
        // The double is rounded before the int cast, and the int cast cannot overflow for any
        // realistic SRTT.
        RtoMs = Math.Clamp((int)Math.Round(_srttMs + variance), _minRtoMs, _maxRtoMs);
    }

    /// <summary>Doubles the RTO after a genuine timeout (Karn exponential backoff), capped at maxRtoMs.</summary>
    public void Backoff() => RtoMs = Math.Min(RtoMs * 2, _maxRtoMs);
}
