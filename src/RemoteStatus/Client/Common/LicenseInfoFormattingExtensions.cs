/*
 * Turns a LicenseInfo into display data for either a text status or a countdown bar, taking one of
 * three paths. Missing common info gives a "?" text, an ongoing trial gives a countdown, and
 * otherwise the status string decides. Format starts with everything hidden and null, and each
 * path sets only the locals it needs before all of them go into one LicenseInfoFormattedResult.
 * ToPlainText then reduces that result to one string, preferring the text status over the
 * countdown.
 */
using System;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.Stug.SlaveContainer;

namespace Obvilin.RemoteStatus.Client.Common
{
  internal static class LicenseInfoFormattingExtensions
  {
    /// <summary>
    /// Immutable; which fields carry meaning depends on the two Show flags.
    /// </summary>
    public class LicenseInfoFormattedResult
    {
      public bool ShowTextStatus { get; }
      public string TextStatus { get; }
      public TimeBasedString TextStatusTimeBasedString { get; }
      public bool ShowCountdownProgress { get; }
      public string CountdownProgressTooltip { get; }
      public LicenseOngoingTrial.LicenseCountdownProgressValue CountdownProgressValue { get; }
      public TimeBasedString CountdownProgressString { get; }
      public LicenseInfoFormattedResult(
        bool showTextStatus, string textStatus, TimeBasedString textStatusTimeBasedString,
        bool showCountdownProgress, string countdownProgressTooltip, LicenseOngoingTrial.LicenseCountdownProgressValue countdownProgressValue, TimeBasedString countdownProgressString
        )
      {
        ShowTextStatus = showTextStatus;
        TextStatus = textStatus;
        TextStatusTimeBasedString = textStatusTimeBasedString;
        ShowCountdownProgress = showCountdownProgress;
        CountdownProgressTooltip = countdownProgressTooltip;
        CountdownProgressValue = countdownProgressValue;
        CountdownProgressString = countdownProgressString;
      }

      public string ToPlainText()
      {
        if (ShowTextStatus)
        {
          // Whenever Format shows text, it sets exactly one of these two, and the time-based one
          // wins if present.
          return TextStatusTimeBasedString != null ? TextStatusTimeBasedString.ResolvedString : TextStatus;
        }
        else if (ShowCountdownProgress && (CountdownProgressString != null))
        {
          return CountdownProgressString.ResolvedString;
        }
        else
        {
          // Reached only when neither flag is set, since every countdown path in Format also sets
          // a countdown string.
          return "";
        }
      }

    }

    public static LicenseInfoFormattedResult Format(this LicenseInfo li)
    {
      string licenseTextStatusString = null;
      TimeBasedString textStatusTimeBasedString = null;

      bool showCountdownProgress = false;
      bool showTextStatus = false;

      string countdownProgressTooltip = null;
      LicenseOngoingTrial.LicenseCountdownProgressValue licenseCountdownProgress = null;
      TimeBasedString countdownStatusString = null;

      // The null-conditional makes this true both for a null LicenseInfo and for one without
      // common info.
      if (li?.CommonLicenseInfo == null)
      {
        licenseTextStatusString = "?";
        showTextStatus = true;
        countdownProgressTooltip = null;
        showCountdownProgress = false;
      }
      else if (li.LicenseOngoingTrial != null)
      {
        // An ongoing trial takes precedence, so the status switch and cli.Status are never
        // consulted on this path.
        showTextStatus = false;
        licenseCountdownProgress = li.LicenseOngoingTrial.UpdatedLicenseCountdownProgress();
        if (licenseCountdownProgress.IsBusted)
        {
          countdownProgressTooltip = $"Trial/grace period expired on {li.LicenseOngoingTrial.ExpirationDate:yyyy-MM-dd HH:mm:ss}";
          countdownStatusString = new TimeBasedString(li.LicenseOngoingTrial.ExpirationDate, li.DateTimeZones, (date) => $"Trial expired on {date}");
        }
        else
        {
          countdownProgressTooltip = $"Trial/grace period will expire on {li.LicenseOngoingTrial.ExpirationDate:yyyy-MM-dd HH:mm:ss}";
          TimeSpan timeSpan = li.LicenseOngoingTrial.ExpirationDate - DateTime.UtcNow;
          // Floor counts whole days only: 1.9 days left reads "1 day", and under one day reads "0
          // days".
          int leftDays = (int)Math.Floor(timeSpan.TotalDays);
          countdownStatusString = new TimeBasedString(li.LicenseOngoingTrial.ExpirationDate, li.DateTimeZones, (date) => $"Trial expires in {(leftDays == 1 ? "1 day" : $"{leftDays} days")}");
        }
        showCountdownProgress = true;
      }
      else
      {
        showTextStatus = true;
        showCountdownProgress = false;

        CommonLicenseInfo cli = li.CommonLicenseInfo;
        string statusString = cli.Status;
        bool isAnOKLicense = false;
        bool isNoOKYetButStillCounting = false;
        // Status is a string matched against enum member names; an unmatched value is shown
        // unchanged and is treated as not OK.
        switch (cli.Status)
        {
          case nameof(ContainerLicenseStatus.NoValidLicense):
            statusString = "No valid license";
            break;
          // Grace period counts as OK for display but also as still counting, which routes it to
          // the expiration branch below.
          case nameof(ContainerLicenseStatus.LicenseGracePeriod):
            statusString = "License trial/grace period";
            isNoOKYetButStillCounting = true;
            isAnOKLicense = true;
            break;
          case nameof(ContainerLicenseStatus.LicenseIsOK):
            statusString = "Valid license";
            isAnOKLicense = true;
            break;
          case nameof(ContainerLicenseStatus.LicenseComputerIsBlocked):
            statusString = "Computer is blocked";
            break;
          default:
            break;
        }

        if (isAnOKLicense)
        {
          if (isNoOKYetButStillCounting)
          {
            // Without an expiration date there is no tooltip, and the text falls back to the bare
            // status.
            countdownProgressTooltip = (cli.LicenseExpirationDate != null)
              ? $"{statusString} expires on {cli.LicenseExpirationDate.Value:yyyy-MM-dd HH:mm:ss}"
              : null;
            textStatusTimeBasedString = (cli.LicenseExpirationDate != null)
              ? new TimeBasedString(cli.LicenseExpirationDate.Value, li.DateTimeZones, (strDate) => statusString + " (expires: " + strDate + ")")
              : new TimeBasedString(statusString)
              ;
          }
          else
          {
            countdownProgressTooltip = null;
            // With no last check time the age is zero, so the bare status is shown.
            DateTime lastUpdateDate = cli.LastCheckedUTC ?? DateTime.UtcNow;
            // Only a check more than two days old adds its date: 3 days ago gives 3 > 2 and the
            // dated text, while 1.5 days ago gives the bare status.
            if ((DateTime.UtcNow - lastUpdateDate).TotalDays > 2)
            {
              textStatusTimeBasedString = new TimeBasedString(lastUpdateDate, li.DateTimeZones, (date) => statusString + " (last updated: " + date + ")");
            }
            else
            {
              licenseTextStatusString = statusString;
            }
          }
        }
        else
        {
          // No-license, blocked and unknown statuses all appear as an already empty bar marked
          // busted, labelled with the last check time.
          showCountdownProgress = true;
          showTextStatus = false;
          licenseCountdownProgress = new LicenseOngoingTrial.LicenseCountdownProgressValue(0, true);
          countdownProgressTooltip = null;

          countdownStatusString = (cli.LastCheckedUTC != null)
            ? new TimeBasedString(cli.LastCheckedUTC.Value, li.DateTimeZones, (strDate) => statusString + " (last checked: " + strDate + ")")
            : new TimeBasedString(statusString + " (last checked: never)")
            ;
        }

      }

      return new LicenseInfoFormattedResult(
        showTextStatus, licenseTextStatusString, textStatusTimeBasedString,
        showCountdownProgress, countdownProgressTooltip, licenseCountdownProgress, countdownStatusString
      );
    }
  }
}
