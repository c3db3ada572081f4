/*
 * Runs periodic device jobs on background threads. Start launches up to three loops, for card
 * logs, the black list and card keys, each given an interval string from Service1. Each loop runs
 * its job once, waits through CheckIsEveryDay for the first slot, then repeats the job and sleeps
 * while Service1.ServiceRunning holds. Subclasses supply the jobs, and Stop aborts the threads.
 */
using System;
using System.Threading;
using GigaTech.CMS.Kernel.ExtensionMethod;

namespace CMSWinService {
  public abstract class ScheduleBase {
    private Thread _cardTask;
    private Thread _slTask;
    private Thread _skTask;

    protected ScheduleBase() {
    }

    public enum EnumContactType {
      Admin,
      Door,
      InDoor,
      Camera,
      Emergency,
      Elevator,
    }

    public abstract void DoGetCardLogByDevice(string readerIdOrIP);
    public abstract void DoGetCardLog();
    public abstract void DoSendBlackList();
    public abstract void DoSendWhiteList();
    public abstract void DoSendCardKey();
    public abstract void DoUpdateInfo2Device();
    public abstract void DoUpdateContactList2Device(string code, EnumContactType type);
    public abstract void UpdateArea2Device();
    public abstract void UpdateContactList2Device();
    public abstract void UpdateAdminCamera2Device();
    public abstract void DoSendMarquee();

    /// <summary>
    /// A setting of "0" leaves that thread unstarted, so its field stays null. Background threads
    /// do not keep the process alive.
    /// </summary>
    public virtual void Start() {
      if (Service1.IsCMSMode) {
        var tmpGetCardLogInterval = Service1.GetCardLogInterval;
        if (tmpGetCardLogInterval != "0") {
          _cardTask = new Thread(GetCardLog) {
            IsBackground = true
          };
          _cardTask.Start(tmpGetCardLogInterval);
        }

        var tmpSendSpecialListInterval = Service1.SendSpecialListInterval;
        if (tmpSendSpecialListInterval != "0") {
          _slTask = new Thread(SendList) {
            IsBackground = true
          };
          _slTask.Start(tmpSendSpecialListInterval);
        }

        var tmpSendCardKeyInterval = Service1.SendCardKeyInterval;
        if (tmpSendCardKeyInterval != "0") {
          _skTask = new Thread(SendKey) {
            IsBackground = true
          };
          _skTask.Start(tmpSendCardKeyInterval);
        }
      }
    }

    /// <summary>
    /// Each abort has its own try, so a thread that was never started, whose field is null, does
    /// not keep the others from being aborted.
    /// </summary>
    public virtual void Stop() {
      try {
        _cardTask.Abort();
      } catch (Exception) {
      }

      try {
        _slTask.Abort();
      } catch (Exception) {
      }

      try {
        _skTask.Abort();
      } catch (Exception) {
      }
    }

    /// <summary>
    /// The job runs at once, again right after CheckIsEveryDay's first wait, then after each sleep.
    /// The sleep is a day for a clock time, or the interval in seconds otherwise.
    /// </summary>
    public void SendKey(object p) {
      var ti = p.ToString();
      // Not check first time.
      Service1.ConsoleLog(true,"SendKey....");
      DoSendCardKey();
      var chk = CheckIsEveryDay(ti);
      while (Service1.ServiceRunning) {
        DoSendCardKey();
        Common.ThreadSleep(TimeSpan.FromSeconds(chk ? 86400 : int.Parse(ti)));
      }
    }
    public void GetCardLog(object p) {
      var ti = p.ToString();
      // Not check first time.
      DoGetCardLog();
      var chk = CheckIsEveryDay(ti);
      while (Service1.ServiceRunning) {
        DoGetCardLog();
        Common.ThreadSleep(TimeSpan.FromSeconds(chk ? 86400 : int.Parse(ti)));
      }
    }
    public void SendList(object p) {
      var ti = p.ToString();
      // Not check first time.
      DoSendBlackList();

      var chk = CheckIsEveryDay(ti);
      while (Service1.ServiceRunning) {
        DoSendBlackList();
        Common.ThreadSleep(TimeSpan.FromSeconds(chk ? 86400 : int.Parse(ti)));
      }
    }

    /// <summary>
    /// Performs the first wait and reports the mode. A string holding ':' is a time of day;
    /// otherwise it is a count of seconds, which int.Parse must accept.
    /// </summary>
    public static bool CheckIsEveryDay(string timeString) {
      if (timeString.IndexOf(':') > -1) {
        var now = DateTime.Now;
        var setTime = DateTime.Parse(timeString);
        // DateTime.Parse of a bare time yields today at that time, so a time already past gives a
        // negative value and a day is added. At 23:00 with "01:30", -77400 + 86400 = 9000 seconds.
        var nextSec = new TimeSpan(setTime.Ticks - now.Ticks).TotalSeconds;
        if (nextSec < 0) {
          nextSec += 86400;
        }
        Common.ThreadSleep(TimeSpan.FromSeconds(nextSec));
        return true;
      }
      Common.ThreadSleep(TimeSpan.FromSeconds(int.Parse(timeString)));
      return false;
    }

  }
}
