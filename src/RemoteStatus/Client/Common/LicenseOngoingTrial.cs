/*
 * Tracks a trial that ends at a given expiration date and reports how much of it remains, as a
 * fraction from 1 down to 0. It assumes the trial began 30 days before expiry.
 * UpdatedLicenseCountdownProgress samples the current UTC time, and past expiry the result is 0
 * and flagged as busted.
 */
using System;

namespace Obvilin.RemoteStatus.Client.Common
{
  internal class LicenseOngoingTrial
  {
    private DateTime _expirationDate;
    private DateTime _extrapolatedTrialBeginDate;

    public DateTime ExpirationDate => _expirationDate;
    public DateTime ExtrapolatedTrialBeginDate => _extrapolatedTrialBeginDate;

    public LicenseOngoingTrial(DateTime expirationDate)
    {
      _expirationDate = expirationDate;
      // Because the start is derived this way, the interpolation denominator is always 30 days of
      // ticks.
      _extrapolatedTrialBeginDate = expirationDate - TimeSpan.FromDays(30);
    }

    public LicenseCountdownProgressValue UpdatedLicenseCountdownProgress()
    {
      return UpdatedLicenseCountProgressAsOf(DateTime.UtcNow);
    }

    private LicenseCountdownProgressValue UpdatedLicenseCountProgressAsOf(DateTime utcNow)
    {
      // Exactly at expiry the result is not busted; interpolation yields 0 instead.
      if (utcNow > _expirationDate)
      {
        return new LicenseCountdownProgressValue(0, true);
      }

      // linear interpolation:
      long numerator = (utcNow - _extrapolatedTrialBeginDate).Ticks;
      long denominator = (_expirationDate - _extrapolatedTrialBeginDate).Ticks;
      double value = (double)numerator / (double)denominator;

      // clamp to range <0...1>
      if (value > 1.0d)
      {
        value = 1.0d;
      }
      else if (value < 0.0d)
      {
        value = 0.0d;
      }

      // Example: 12 days before expiry, 18/30 = 0.6 has elapsed, so 0.4 is returned.
      value = 1.0d - value; // "counting backwards" rather than forwards

      return new LicenseCountdownProgressValue(value, false);
    }

    public class LicenseCountdownProgressValue
    {
      public double Value { get; }
      public bool IsBusted { get; }

      public LicenseCountdownProgressValue(double value, bool isBusted)
      {
        Value = value;
        IsBusted = isBusted;
      }
    }
  }
}
