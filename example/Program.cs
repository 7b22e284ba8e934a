// The start: plays the loader's and the game's part around the plug-in, and prints what came back.
// Arguments: [sound environment, default City_Small] [test signal amplitude, default 0.25]
using System;
using System.Globalization;
using System.Linq;
using FistVR;
using NeverTooLoud;
using NeverTooLoud.Example;
using UnityEngine;
using UnityEngine.SceneManagement;

var environment = args.Length > 0 ? Enum.Parse<FVRSoundEnvironment>(args[0]) : FVRSoundEnvironment.City_Small;
float amplitude = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0.25f;
string[] kinds = { "shot", "tail", "reverb" };

// 1. The game's layout, then the plug-in as the loader loads it.
Host.LayOutGame(environment);
Console.WriteLine($"Api.Ready before load: {Api.Ready}, Gun Shot Boost {Api.GunShotBoostDb} dB");
Host.LoadPlugin();

// 2. A firearm spawns and a plain source plays its shot; a pool grows; a scene brings a new pool.
var gun = new GameObject("Pistol").AddComponent<FVRFireArm>();
var shot = new AudioClip { name = "Pistol_Shot" };
gun.AudioClipSet = new FVRFirearmAudioSet { Shots_Main = new AudioEvent() };
gun.AudioClipSet.Shots_Main.Clips.Add(shot);
gun.gameObject.SendMessage("Awake");
var oneShot = new GameObject("Audio Balancing").AddComponent<AudioSource>();
oneShot.clip = shot;
oneShot.Play();
SM.ActivePools.First(p => p.Type == FVRPooledAudioType.GunShotCloseDistance).InstantiateAndEnqueue();
SM.ActivePools.Add(Host.Pool(FVRPooledAudioType.DistantGunfire));
SceneManager.LoadScene("Indoor Range");

// 3. A few frames; the player presses F6 once.
for (int i = 0; i < 3; i++) Host.Frame(0.5f, i == 1 ? KeyCode.F6 : KeyCode.None);

RenderAll("start");
Host.Reverb.UpdateMixerParams();
Host.Reverb.MasterMixer.GetFloat("MReverb_DecayTime", out float decay);
Host.Reverb.MasterMixer.GetFloat("MReverb_Reverb", out float wet);
Console.WriteLine($"Mixer after UpdateMixerParams in {environment}: MReverb_DecayTime {decay:0.00} s, MReverb_Reverb {wet:0.0} dB (game: {Host.Reverb.DecayTime} s, {Host.Reverb.Reverb} dB)");

// 4. Another plug-in through Api; its changes are put back at the end, as they are saved to the cfg.
Console.WriteLine($"Api.Ready {Api.Ready}, Enabled {Api.Enabled}, Gun Shot Boost {Api.GunShotBoostDb} dB, Tail Boost {Api.TailBoostDb} dB");
float shotDb = Api.GunShotBoostDb;
bool enabled = Api.Enabled;
Api.GunShotBoostDb = 6f;
RenderAll("Api.GunShotBoostDb = 6");
Api.Enabled = false;
RenderAll("Api.Enabled = false");
Api.GunShotBoostDb = shotDb;
Api.Enabled = enabled;

void RenderAll(string title)
{
    Console.WriteLine($"-- one block of peak {amplitude} through each tagged source, then the listener ({title})");
    var sources = SM.ActivePools.SelectMany(p => p.SourceQueue_Disabled.Concat(p.ActiveSources))
        .Select(p => p.Source).Append(oneShot);
    var mix = new float[Host.Frames * 2];
    foreach (AudioSource source in sources)
    {
        var boost = source.gameObject.GetComponent<SourceBoost>();
        if (boost == null) continue;
        float[] block = Host.Render(source, Host.Block(amplitude));
        Console.WriteLine($"{source.name,-32} {kinds[boost.Kind],-7} in {amplitude:0.000} out {Host.Peak(block):0.000}");
        for (int i = 0; i < mix.Length; i++) mix[i] += block[i];
    }
    float mixIn = Host.Peak(mix);
    Console.WriteLine($"{"Listener '" + Host.Listener.name + "'",-40} in {mixIn:0.000} out {Host.Peak(Host.Render(Host.Listener, mix)):0.000}");
    Host.Frame(0.5f);
}
