/*
 * Runs an update-now sequence one step per Processing call, keeping its state in settings between
 * calls. The first call marks the sequence as started and stores the outcome of a fresh check.
 * Each later call reads that stored outcome, acts on it and stores the next one. It returns true
 * once no further step is needed, and Complete removes all three keys so the sequence can start
 * again.
 */
using System;
using EAEngine.Configuration;

namespace EAEngine.SoftwareUpdates
{
  public class UpdateNowHelper
  {
    /// <summary>
    /// Keys for the started flag, the last outcome stored as its enum name, and the remaining retry
    /// count.
    /// </summary>
    private const string UpdateNow = "UpdateNowKey";
    private const string UpdateNowResult = "UpdateNowResult";
    private const string UpdateNowRetries = "UpdateNowRetries";

    private readonly IEAEngineInternal engine;
    private readonly IEASafeSettings settings;

    internal UpdateNowHelper(IEAEngineInternal engine)
    {
      this.engine = engine;
      this.settings = engine.Settings;
    }

    public bool Processing()
    {
      var retval = false;
      var result = CheckSiriusResult.NoUpdates;
      if (settings.ContainsSetting(UpdateNow))
      {
        // With no stored outcome, result stays NoUpdates and the call returns true. An unparsable
        // outcome triggers a fresh check, and that check's result is then handled by the switch in
        // the same call.
        if (settings.ContainsSetting(UpdateNowResult))
        {
          var str = settings.GetSetting(UpdateNowResult);
          if (!Enum.TryParse(str, out result))
            result = engine.CheckSiriusWithResult();
        }

        switch (result)
        {
          case CheckSiriusResult.NoUpdates:
            retval = true;
            break;
          case CheckSiriusResult.EngineSvcUpdate:
            result = engine.CheckSiriusWithResult();
            break;
          case CheckSiriusResult.FailureRetryScheduleCheckSirius:
            // The first failure stores 3 and checks again. Later failures count 3→2→1 with a check
            // each and stop at 0. An unparsable count leaves i at 0, which ends retrying at once.
            if (settings.ContainsSetting(UpdateNowRetries))
            {
              var str = settings.GetSetting(UpdateNowRetries);
              if (int.TryParse(str, out int i))
              {
                i--;
              }
              if (i > 0)
              {
                settings.SaveIntegerSetting(UpdateNowRetries, i);
                result = engine.CheckSiriusWithResult();
              }
              else
              {
                retval = true;
                result = CheckSiriusResult.NoUpdates;
                // Don't retry again
                settings.SaveIntegerSetting(UpdateNowRetries, 0);
              }
            }
            else
            {
              settings.SaveIntegerSetting(UpdateNowRetries, 3);
              result = engine.CheckSiriusWithResult();
            }
            break;
          case CheckSiriusResult.RebootPending:
            // Stays RebootPending while the engine still reports one; otherwise the next call
            // refreshes policy.
            result = engine.IsRebootPending ?
              result :
              CheckSiriusResult.ScheduleRefreshPolicy;
            break;
          case CheckSiriusResult.ScheduleRefreshPolicy:
            engine.RefreshPolicy().Wait();
            result = CheckSiriusResult.NoUpdates;
            retval = true;
            break;
          // Any other outcome is stored unchanged and the call returns false.
          default:
            break;
        }
      }
      else
      {
        settings.SaveBooleanSetting(UpdateNow, true);
        result = engine.CheckSiriusWithResult();
      }

      settings.SaveSetting(UpdateNowResult, result.ToString());

      return retval;
    }

    public void Complete()
    {
      settings.RemoveSetting(UpdateNow);
      settings.RemoveSetting(UpdateNowResult);
      settings.RemoveSetting(UpdateNowRetries);
    }
  }
}
