/*
 * Stores four linear volume levels (master, voice, environment and music) in PlayerPrefs and
 * writes them, converted to decibels, to exposed AudioMixer parameters. Start loads the saved
 * values into the fields and sliders without firing callbacks, applies them, and applies them
 * again one frame later. Slider listeners are attached in OnEnable and removed in OnDisable.
 * Moving master rewrites all three other channels, while each other slider changes only its own
 * channel. PlayerPrefs is flushed on disable and on quit.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Сохранение и загрузка громкости через PlayerPrefs + применение AudioMixer.
/// Слайдеры автоматически подключаются к методам Set*Volume при включении компонента.
/// </summary>
public class SoundSettings : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys; renaming them makes previously saved values unreachable.
    /// </summary>
    private const string PrefMaster = "sound.master";
    private const string PrefVoice = "sound.voice";
    private const string PrefEnv = "sound.env";
    private const string PrefMusic = "sound.music";

    [SerializeField] private AudioMixer audioMixer;
    [SerializeField] private Slider masterSlider;
    [SerializeField] private Slider voiceSlider;
    [SerializeField] private Slider envSlider;
    [SerializeField] private Slider musicSlider;

    /// <summary>
    /// Linear levels in 0..1, starting at full volume until LoadAndApply reads the stored values.
    /// </summary>
    private float _master = 1f;
    private float _voice = 1f;
    private float _env = 1f;
    private float _music = 1f;

    private void OnEnable()
    {
        Bind(masterSlider, OnMasterChanged);
        Bind(voiceSlider, OnVoiceChanged);
        Bind(envSlider, OnEnvChanged);
        Bind(musicSlider, OnMusicChanged);
    }

    private void OnDisable()
    {
        Unbind(masterSlider, OnMasterChanged);
        Unbind(voiceSlider, OnVoiceChanged);
        Unbind(envSlider, OnEnvChanged);
        Unbind(musicSlider, OnMusicChanged);
        PlayerPrefs.Save();
    }

    private void Start()
    {
        LoadAndApply();
        StartCoroutine(ApplyMixerNextFrame());
    }

    private void OnApplicationQuit() => PlayerPrefs.Save();

    // ---------- Публичные методы (в том числе для Inspector/OnValueChanged) ----------

    /// <summary>Мастер: управляет тремя каналами одновременно и обновляет их слайдеры.</summary>
    public void SetMasterVolume(float sliderValue)
    {
        // When a slider is assigned, its current value wins over the argument, so an Inspector
        // event carrying a fixed value still reads the real slider position.
        _master = Clamp01(masterSlider != null ? masterSlider.value : sliderValue);
        // Must run before ApplyAll so the mixer receives the overwritten channel levels. The
        // sliders are set without notify, so the channel handlers do not fire from here.
        ApplyMasterToChannels();
        ApplyAll();
        Save();
    }

    public void SetVoiceVolume(float sliderValue)
    {
        _voice = Clamp01(voiceSlider != null ? voiceSlider.value : sliderValue);
        ApplyMixer("VoiceVolume", _voice);
        // Only this channel's key is written; the master level and key stay as they were.
        PlayerPrefs.SetFloat(PrefVoice, _voice);
    }

    public void SetEnvVolume(float sliderValue)
    {
        _env = Clamp01(envSlider != null ? envSlider.value : sliderValue);
        ApplyMixer("EnvVolume", _env);
        PlayerPrefs.SetFloat(PrefEnv, _env);
    }

    public void SetMusicVolume(float sliderValue)
    {
        _music = Clamp01(musicSlider != null ? musicSlider.value : sliderValue);
        ApplyMixer("MusicVolume", _music);
        PlayerPrefs.SetFloat(PrefMusic, _music);
    }

    // ---------- Внутренние обработчики слайдеров ----------

    private void OnMasterChanged(float sliderValue) => SetMasterVolume(sliderValue);
    private void OnVoiceChanged(float sliderValue) => SetVoiceVolume(sliderValue);
    private void OnEnvChanged(float sliderValue) => SetEnvVolume(sliderValue);
    private void OnMusicChanged(float sliderValue) => SetMusicVolume(sliderValue);

    // ---------- Загрузка и применение ----------

    private void LoadAndApply()
    {
        // Each value is read back under the name it was saved under; a channel never saved
        // follows master.
        _master = PlayerPrefs.GetFloat(PrefMaster, 1f);
        _voice = PlayerPrefs.GetFloat(PrefVoice, _master);
        _env = PlayerPrefs.GetFloat(PrefEnv, _master);
        _music = PlayerPrefs.GetFloat(PrefMusic, _master);
        SetSlider(masterSlider, _master);
        SetSlider(voiceSlider, _voice);
        SetSlider(envSlider, _env);
        SetSlider(musicSlider, _music);

        ApplyAll();
        // Writing back the loaded values stores the defaults as real keys on the first run.
        Save();
    }

    private System.Collections.IEnumerator ApplyMixerNextFrame()
    {
        yield return null; // ждём, пока AudioMixer полностью инициализируется
        ApplyAll();
    }

    /// <summary>
    /// Every channel is overwritten with the master value. Any separate voice, environment or music
    /// level is lost whenever master moves.
    /// </summary>
    private void ApplyMasterToChannels()
    {
        _voice = _master;
        _env = _master;
        _music = _master;
        SetSlider(voiceSlider, _master);
        SetSlider(envSlider, _master);
        SetSlider(musicSlider, _master);
    }

    private void ApplyAll()
    {
        ApplyMixer("MasterVolume", _master);
        ApplyMixer("VoiceVolume", _voice);
        ApplyMixer("EnvVolume", _env);
        ApplyMixer("MusicVolume", _music);
    }

    private void Save()
    {
        PlayerPrefs.SetFloat(PrefMaster, _master);
        PlayerPrefs.SetFloat(PrefVoice, _voice);
        PlayerPrefs.SetFloat(PrefEnv, _env);
        PlayerPrefs.SetFloat(PrefMusic, _music);
    }

    private void ApplyMixer(string parameter, float linear)
    {
        if (audioMixer == null) return;
        // The 0.0001 floor keeps Log10 finite: 0 maps to -80 dB, 0.5 to about -6.02 dB and 1 to 0
        // dB.
        float db = Mathf.Log10(Mathf.Clamp(linear, 0.0001f, 1f)) * 20f;
        audioMixer.SetFloat(parameter, db);
    }

    private static void Bind(Slider slider, UnityEngine.Events.UnityAction<float> handler)
    {
        if (slider == null) return;
        // Removing first keeps the handler from being attached twice if OnEnable runs again.
        slider.onValueChanged.RemoveListener(handler);
        slider.onValueChanged.AddListener(handler);
    }

    private static void Unbind(Slider slider, UnityEngine.Events.UnityAction<float> handler)
    {
        if (slider == null) return;
        slider.onValueChanged.RemoveListener(handler);
    }

    private static void SetSlider(Slider slider, float value)
    {
        if (slider == null) return;
        // Setting without notify keeps loading and master sync from re-entering the Set*Volume
        // methods and saving again.
        slider.SetValueWithoutNotify(Clamp01(value));
    }

    private static float Clamp01(float value) => Mathf.Clamp01(value);
}
