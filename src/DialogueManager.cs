/*
 * Singleton that loads localized strings from Text.json in StreamingAssets, parsed as language
 * code mapped to key-to-text pairs, and serves them by key. The newest instance wins: Awake
 * destroys any earlier instance's object and loads the current language. GetText falls back to a
 * zero-padded stage number in the key and returns marker strings when nothing matches.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[System.Serializable]
public class DialogueManager : MonoBehaviour
{

    public static DialogueManager Instance { get; private set; }

    void Awake()
    {
        // Если существует другой экземпляр, уничтожаем его объект
        if (Instance != null && Instance != this)
        {
            Destroy(Instance.gameObject);
        }

        Instance = this; // назначенный экземпляр
        this.LoadLocalizedText(currentLanguage);
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// The initializer runs before Awake, so the first load always uses this code unless
    /// SetLanguage is called later.
    /// </summary>
    private string currentLanguage = "ru"; // Язык по умолчанию
    private Dictionary<string, Dictionary<string, string>> allLanguagesData;
    private Dictionary<string, string> localizedText;

    /// <summary>
    /// Each call re-reads and re-parses the whole file; a missing file, a JSON parse error or an
    /// absent language section all leave an empty dictionary, so lookups then return NOT_FOUND
    /// markers.
    /// </summary>
    public void LoadLocalizedText(string langCode)
    {
        localizedText = new Dictionary<string, string>();

        // Используем Application.streamingAssetsPath вместо persistentDataPath
        string filePath = Path.Combine(Application.streamingAssetsPath, "Text.json");

        if (File.Exists(filePath))
        {
            string dataAsJson = File.ReadAllText(filePath);
            try
            {
                // Десериализуем весь файл один раз
                allLanguagesData = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(dataAsJson);

                if (allLanguagesData.TryGetValue(langCode, out Dictionary<string, string> languageSection))
                {
                    localizedText = languageSection;
                    Debug.Log($"Localization loaded for {langCode}. Found {localizedText.Count} keys.");
                }
                else
                {
                    Debug.LogError($"Language '{langCode}' not found within the JSON file: {filePath}");
                    localizedText = new Dictionary<string, string>(); // Сброс на пустой словарь
                }
            }
            catch (JsonException jsonEx)
            {
                Debug.LogError($"Error parsing JSON file {filePath}: {jsonEx.Message}");
                localizedText = new Dictionary<string, string>();
            }
        }
        else
        {
            Debug.LogError($"Cannot find localization file: {filePath}");
            localizedText = new Dictionary<string, string>();
        }
    }

    public string GetText(string key)
    {
        // Every failure path in LoadLocalizedText assigns an empty dictionary, so this marker
        // appears only before any load has completed.
        if (localizedText == null)
            return "#" + key + "_NO_LANG_LOADED#";

        if (localizedText.TryGetValue(key, out string result))
            return result;

        // "..._Stage" keys may be stored zero-padded to three digits ("_Stage015");
        // accept both spellings.
        string padded = PadStageNumber(key);
        if (padded != null && localizedText.TryGetValue(padded, out result))
            return result;

        return "#" + key + "_NOT_FOUND#";
    }

    /// <summary>
    /// Pads the digits after the first "_Stage" to three places: "Intro_Stage15_Line" finds digits
    /// "15", pads them to "015" and returns "Intro_Stage015_Line".
    /// </summary>
    static string PadStageNumber(string key)
    {
        int idx = key.IndexOf("_Stage");
        if (idx < 0)
            return null;

        int digitsStart = idx + "_Stage".Length;
        int digitsEnd = digitsStart;
        while (digitsEnd < key.Length && char.IsDigit(key[digitsEnd]))
            digitsEnd++;

        int digitCount = digitsEnd - digitsStart;
        // No digits, or already three or more, yields null, so GetText skips the second lookup.
        if (digitCount == 0 || digitCount >= 3)
            return null;

        string padded = key.Substring(digitsStart, digitCount).PadLeft(3, '0');
        return key.Substring(0, digitsStart) + padded + key.Substring(digitsEnd);
    }

    /// <summary>
    /// Remembers the code, then reloads from the file; a code absent from the file leaves every key
    /// unresolved.
    /// </summary>
    public void SetLanguage(string langCode)
    {
        currentLanguage = langCode;
        LoadLocalizedText(currentLanguage);
    }

}
