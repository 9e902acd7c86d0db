// Stand-in for System.Speech.Synthesis (Mono has none): only the members that
// src/PurchaseApplicationAlertPlayer.cs calls. Speak writes the spoken text to standard output.
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        public int Volume { get; set; } = 100;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices(CultureInfo culture)
        {
            return new ReadOnlyCollection<InstalledVoice>(new InstalledVoice[0]);
        }

        public void SelectVoice(string name)
        {
            throw new ArgumentException("No voice is installed: " + name, nameof(name));
        }

        public void Speak(string textToSpeak)
        {
            Console.Out.WriteLine("[speech] " + textToSpeak);
            Console.Out.Flush();
        }

        public void Dispose()
        {
        }
    }

    public sealed class InstalledVoice
    {
        public bool Enabled { get; set; }

        public VoiceInfo VoiceInfo { get; set; }
    }

    public sealed class VoiceInfo
    {
        public string Name { get; set; }
    }
}
