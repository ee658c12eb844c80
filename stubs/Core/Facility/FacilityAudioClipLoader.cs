// Stand-in for the core mod's ZENRIRIXCompany.Facility.Shared.FacilityAudioClipLoader: loads a loose sound file
// that ships beside the requesting mod (its folder or a subfolder) on a coroutine of the given host and hands
// the clip to the callback. Nothing here decodes audio: a file that is found gives a silent clip of its name;
// a missing file logs a warning and delivers nothing.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZENRIRIXCompany.Facility.Shared
{
    public static class FacilityAudioClipLoader
    {
        const int Frequency = 44100;

        public static void Request(MonoBehaviour host, string fileName, Action<AudioClip> loaded)
        {
            if (string.IsNullOrEmpty(fileName) || loaded == null) return;
            string folder = host != null ? Path.GetDirectoryName(host.GetType().Assembly.Location) : AppContext.BaseDirectory;
            if (host != null) host.StartCoroutine(Load(folder, fileName, loaded));
            else Deliver(folder, fileName, loaded);
        }

        static IEnumerator Load(string folder, string fileName, Action<AudioClip> loaded)
        {
            yield return null;
            Deliver(folder, fileName, loaded);
        }

        static void Deliver(string folder, string fileName, Action<AudioClip> loaded)
        {
            string path = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, fileName, SearchOption.AllDirectories).FirstOrDefault()
                : null;
            if (path == null)
            {
                Debug.LogWarning($"[ZENRIRIXCore] Sound file '{fileName}' was not found under {folder}.");
                return;
            }
            loaded(AudioClip.Create(Path.GetFileNameWithoutExtension(fileName), Frequency, 1, Frequency, false));
        }
    }
}
