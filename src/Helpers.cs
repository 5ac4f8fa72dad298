using System;
using System.Windows.Threading;

namespace BrariNia
{
    /// <summary>
    /// Coalesces rapid calls into one delayed action on a dispatcher. One instance holds a single
    /// timer, so Debounce and Throttle share it and cancel each other's pending action.
    /// </summary>
    public class DebounceDispatcher
    {
        private DispatcherTimer timer = null;
        /// <summary>
        /// Starts a year in the past so the first Throttle call always waits the full interval.
        /// </summary>
        private DateTime timerStarted {  get; set; } = DateTime.UtcNow.AddYears(-1);

        public void Debounce(int interval, Action<object> action
            , object param = null
            , DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.ApplicationIdle
            , Dispatcher disp = null)
        {
            // kill pending timer and pending ticks
            timer?.Stop();
            timer = null;

            if (disp == null) disp = Dispatcher.CurrentDispatcher;

            // timer is recreated for each event and effectively
            // resets the timeout. Action only fires after timeout has fully
            // elapsed without other events firing in between
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), priority, (s, e) =>
            {
                // A tick already queued before Stop can still arrive; the null check drops it once
                // a newer call has replaced or cleared the timer.
                if (timer == null)
                    return;

                timer?.Stop();
                timer = null;
                action.Invoke(param);
            }, disp);

            timer.Start();
        }

        public void Throttle(int interval, Action<object> action
            , object param = null
            , DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.ApplicationIdle
            , Dispatcher disp = null)
        {
            // kill pending timer and pending ticks
            timer?.Stop();
            timer = null;

            if (disp == null) disp = Dispatcher.CurrentDispatcher;

            var curTime = DateTime.UtcNow;

            // if timeout is not up yet - adjust timeout to fire 
            // with potentially new Action parameters           
            if (curTime.Subtract(timerStarted).TotalMilliseconds < interval)
                interval -= (int)curTime.Subtract(timerStarted).TotalMilliseconds;

            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), priority, (s, e) =>
            {
                if (timer == null)
                    return;
                timer?.Stop();
                timer = null;
                action.Invoke(param);
            }, disp);

            timer.Start();
            // Recorded after Start, so every call, not only ones that fire, moves the reference
            // point.
            timerStarted = curTime;
        }
    }
}
namespace BrariNia.Tools
{
    public static class Utils
    {
        /// <summary>
        /// Returns the hash as Base64, not hex, so compare against values in the same encoding.
        /// Throws if the file cannot be opened.
        /// </summary>
        public static string CalculateMd5(string filename)
        {
             using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = System.IO.File.OpenRead(filename))
                {
                    var hash = md5.ComputeHash(stream);
                    return Convert.ToBase64String(hash);
                }
            }
        }
    }
}
