// Stand-in for Plugin.SimpleAudioPlayer, which is not served. The phone here has no speaker: the
// player keeps the loaded sound and its playing state, with only the members Pelnelio uses, and
// says when a sound starts and stops (the phone's screen shows it).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Loop { get; set; }
        bool IsPlaying { get; }
        bool Load(Stream audioStream);
        void Play();
        void Stop();
    }

    public static class CrossSimpleAudioPlayer
    {
        private static readonly Lazy<ISimpleAudioPlayer> _current = new Lazy<ISimpleAudioPlayer>(CreateSimpleAudioPlayer);

        public static ISimpleAudioPlayer Current => _current.Value;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayer();
    }

    public class SimpleAudioPlayer : ISimpleAudioPlayer
    {
        private byte[] _sound;
        private int _playCount;

        public bool Loop { get; set; }
        public bool IsPlaying { get; private set; }
        /// <summary>How often Play started the sound.</summary>
        public int PlayCount => _playCount;

        /// <summary>A line each time a sound starts or stops.</summary>
        public static event Action<string> SoundChanged;

        public bool Load(Stream audioStream)
        {
            if (audioStream == null) return false;
            using var buffer = new MemoryStream();
            audioStream.CopyTo(buffer);
            _sound = buffer.ToArray();
            return true;
        }

        /// <summary>A sound that does not loop plays for one second.</summary>
        public void Play()
        {
            if (_sound == null) return;
            _playCount++;
            IsPlaying = true;
            SoundChanged?.Invoke("sound playing" + (Loop ? " (loop)" : ""));
            int playing = _playCount;
            if (!Loop)
                Task.Delay(1000).ContinueWith(t => { if (playing == _playCount) Stop(); });
        }

        public void Stop()
        {
            if (IsPlaying) SoundChanged?.Invoke("sound stopped");
            IsPlaying = false;
        }
    }
}
