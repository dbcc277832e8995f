// Stand-in for the engine's networking and web request (UnityEngine.Networking), which cannot be
// had here: the server flag, network identities, the byte writer and reader of messages, and the
// request that loads an audio file. No socket is opened: a net id resolves to its live object in
// this process. WAV files are decoded by the served package NAudio.Core, OGG files by NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }

        /// <summary>
        /// The port is ignored and nothing is returned, where the engine's Listen returns whether
        /// it could listen.
        /// </summary>
        public static void Listen(int port) { active = true; }

        public static void Shutdown() { active = false; }
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }

        public uint Value { get; }

        public bool IsEmpty() { return Value == 0; }
    }

    public sealed class NetworkIdentity : Component
    {
        private static uint lastId;
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public NetworkInstanceId netId { get; private set; }

        private void Awake() { netId = new NetworkInstanceId(++lastId); spawned[netId.Value] = this; }

        private void OnDestroy() { spawned.Remove(netId.Value); }

        /// <summary>
        /// A destroyed object no longer resolves.
        /// </summary>
        internal static GameObject Find(uint id) { return spawned.TryGetValue(id, out NetworkIdentity identity) ? identity.gameObject : null; }
    }

    public sealed class NetworkWriter
    {
        private readonly List<byte> buffer = new List<byte>();

        public void Write(uint value) { buffer.AddRange(BitConverter.GetBytes(value)); }

        public void Write(float value) { buffer.AddRange(BitConverter.GetBytes(value)); }

        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            // The id is written as four bytes in machine byte order, where the engine's writer
            // packs the net id into a variable-length form.
            Write(identity ? identity.netId.Value : 0u);
        }

        public byte[] ToArray() { return buffer.ToArray(); }
    }

    public sealed class NetworkReader
    {
        private readonly byte[] buffer;

        public NetworkReader(byte[] buffer) { this.buffer = buffer; }

        public uint Position { get; private set; }

        public void SeekZero() { Position = 0; }

        public byte ReadByte() { return buffer[Position++]; }

        public uint ReadUInt32() { uint value = BitConverter.ToUInt32(buffer, (int)Position); Position += 4; return value; }

        public float ReadSingle() { float value = BitConverter.ToSingle(buffer, (int)Position); Position += 4; return value; }

        public NetworkInstanceId ReadNetworkId() { return new NetworkInstanceId(ReadUInt32()); }

        public GameObject ReadGameObject() { return NetworkIdentity.Find(ReadUInt32()); }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Only three results exist here. The engine's also has ProtocolError and
        /// DataProcessingError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError }

        internal readonly string Uri;
        internal readonly AudioType Type;
        internal byte[] Data;

        internal UnityWebRequest(string uri, AudioType type) { Uri = uri; Type = type; }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>
        /// Reads the file at once, so the request is done when this returns.
        /// </summary>
        public object SendWebRequest()
        {
            try { Data = File.ReadAllBytes(new Uri(Uri).LocalPath); result = Result.Success; }
            catch (Exception exception) { error = exception.Message; result = Result.ConnectionError; }
            // Returns null, where the engine returns an operation to wait on.
            return null;
        }

        public void Dispose() { Data = null; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri, audioType); }
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>
        /// Decodes the downloaded file, or gives null when it cannot.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest request)
        {
            string name = Path.GetFileNameWithoutExtension(new Uri(request.Uri).LocalPath);
            try
            {
                using MemoryStream stream = new MemoryStream(request.Data);
                if (request.Type == AudioType.OGGVORBIS)
                {
                    using VorbisReader vorbis = new VorbisReader(stream, false);
                    return Decode(name, vorbis.Channels, vorbis.SampleRate, vorbis.ReadSamples);
                }
                using WaveFileReader wave = new WaveFileReader(stream);
                return Decode(name, wave.WaveFormat.Channels, wave.WaveFormat.SampleRate, wave.ToSampleProvider().Read);
            }
            catch (Exception) { return null; }
        }

        private static AudioClip Decode(string name, int channels, int rate, Func<float[], int, int, int> read)
        {
            List<float> samples = new List<float>();
            float[] block = new float[4096];
            for (int count; (count = read(block, 0, block.Length)) > 0;) samples.AddRange(new ArraySegment<float>(block, 0, count));
            if (samples.Count == 0) return null;
            AudioClip clip = AudioClip.Create(name, samples.Count / channels, channels, rate, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }
    }
}
