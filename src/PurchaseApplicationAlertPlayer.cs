/*
 * Detects a new purchase application and speaks an alert for it. PurchaseApplicationCountTracker
 * turns a stream of polled counts into confirmed increases. It holds the last accepted count as a
 * baseline and reports a rise only after the same higher count has been seen on two consecutive
 * polls. PurchaseApplicationDetection carries the details of one detection.
 * PurchaseApplicationAlertPlayer speaks a Korean message on a background task so the caller is not
 * blocked.
 */
using System;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist
{
    internal sealed class PurchaseApplicationDetection
    {
        internal int PreviousCount;
        internal int CurrentCount;
        internal bool DetectedByTradeId;
        internal bool PopupEnabled;
        internal System.Collections.Generic.List<PurchaseChatTarget> ChatTargets =
            new System.Collections.Generic.List<PurchaseChatTarget>();
    }

    internal sealed class PurchaseApplicationCountTracker
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// -1 means no count has been observed yet, so the first valid count only sets the
        /// baseline.
        /// </summary>
        private int _baseline = -1;
        private int _pending = -1;
        private int _pendingObservations;

        internal bool Observe(int current, out int previous)
        {
            bool increasePending;
            return Observe(current, out previous, out increasePending);
        }

        /// <summary>
        /// Returns true with previous set to the old baseline only on the second consecutive
        /// sighting of the same higher count. From baseline 3, observing 5 returns false with
        /// increasePending true, and observing 5 again returns true with previous 3. A different
        /// value such as 6 in between restarts confirmation. A drop or repeat of the count simply
        /// moves the baseline, and a negative count is ignored without any change to state.
        /// </summary>
        internal bool Observe(int current, out int previous, out bool increasePending)
        {
            previous = -1;
            increasePending = false;
            if (current < 0) return false;
            lock (_syncRoot)
            {
                if (_baseline < 0)
                {
                    _baseline = current;
                    ClearPending();
                    return false;
                }
                if (current <= _baseline)
                {
                    _baseline = current;
                    ClearPending();
                    return false;
                }
                if (_pending != current)
                {
                    _pending = current;
                    _pendingObservations = 1;
                    increasePending = true;
                    return false;
                }
                _pendingObservations++;
                if (_pendingObservations < 2)
                {
                    increasePending = true;
                    return false;
                }
                previous = _baseline;
                _baseline = current;
                ClearPending();
                return true;
            }
        }

        private void ClearPending()
        {
            _pending = -1;
            _pendingObservations = 0;
        }
    }

    internal static class PurchaseApplicationAlertPlayer
    {
        internal static string BuildMessage(int accountIndex)
        {
            // The spoken account number is accountIndex + 1, so index 0 is announced as account 1.
            return "계정" + (accountIndex + 1) + "에서 구매신청이 들어왔습니다";
        }

        internal static void Play(int accountIndex, int volume, Action<string> log)
        {
            string message = BuildMessage(accountIndex);
            int normalizedVolume = AccountPurchaseApplicationAlertSettingsStore.NormalizeVolume(volume);
            // Runs on the thread pool because Speak blocks until the whole message has been
            // spoken.
            Task.Run(() =>
            {
                try
                {
                    using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
                    {
                        synthesizer.Volume = normalizedVolume;
                        try
                        {
                            // The first enabled Korean voice is selected when one is installed. If
                            // none is found or the selection fails, the synthesizer keeps its
                            // default voice and still speaks.
                            InstalledVoice voice = synthesizer.GetInstalledVoices(
                                    System.Globalization.CultureInfo.GetCultureInfo("ko-KR"))
                                .FirstOrDefault(item => item.Enabled);
                            if (voice != null) synthesizer.SelectVoice(voice.VoiceInfo.Name);
                        }
                        catch
                        {
                        }
                        synthesizer.Speak(message);
                    }
                }
                catch (Exception exception)
                {
                    // Errors go to the optional log callback instead of escaping the background
                    // task.
                    if (log != null) log("구매신청 음성 알림을 재생하지 못했습니다: " + exception.Message);
                }
            });
        }
    }
}
