/*
 * Collects every key passed as a literal to GetString in the source files under src, plus keys
 * that are looked up indirectly and the keys in Arguments. It then checks each key in each
 * Language. The text must not be blank, must not be shaped like a raw key name, and must carry
 * exactly the placeholders its callers fill. The current language is put back afterwards.
 */
using System.Text.RegularExpressions;
using App.Resources;
using ModbusScanner;

namespace ModbusScanner.Tests;

public class LocalizationTests
{
    // Keys whose text is formatted, with the number of arguments their callers pass.
    private static readonly Dictionary<string, int> Arguments = new()
    {
        ["TrialRemaining"] = 1, ["StartingPortDetection"] = 1, ["ConfigDetected"] = 5, ["WiringConfirmMessage"] = 6,
        ["FoundDeviceListItem"] = 3, ["DeviceCount"] = 1, [StringTable.GetString426()] = 1,
        [StringTable.ImportFailedMessage()] = 1, [StringTable.ReasonMessageFormat()] = 1,
        ["程序启动错误：\n\n{0}\n\n异常类型: {1}\n\n堆栈跟踪:\n{2}"] = 3,
        ["ScanTestingSetting"] = 4, ["ScanReplyFrom"] = 2, ["ScanSettingsRejected"] = 1, ["ScanListingDevices"] = 1,
        ["ScanProbingFunctions"] = 1, ["ScanDeviceFound"] = 2, ["ScanNoDevice"] = 1, ["ScanFinished"] = 2,
    };

    [Fact]
    public void EveryKeyTheCodeLooksUpHasATextInEachLanguageWithItsPlaceholders()
    {
        // The pattern captures a literal's contents, including escaped quotes. Regex.Unescape then
        // turns sequences such as \n into real characters, so the key equals the string the
        // program passes at run time.
        var keys = Directory.GetFiles(Path.Combine(StandIn.Root, "src"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "GetString\\(\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>())
            .Select(m => Regex.Unescape(m.Groups[1].Value))
            .Concat(new[] { StringTable.ReasonMessage1(), StringTable.ReasonMessage2(), StringTable.ReasonMessage3(),
                StringTable.CopyableSectionKey(), StringTable.GetString564(), "DescPLC", "DescSensor", "DescInstrument",
                "DescActuator", "DescUnknown" })
            .Concat(Arguments.Keys).Distinct().ToList();
        // This guards against the scan silently finding few or no keys, for example when the src
        // path is wrong.
        Assert.True(keys.Count > 90);
        var saved = LocalizationManager.CurrentLanguage;
        try
        {
            foreach (Language language in Enum.GetValues(typeof(Language)))
            {
                LocalizationManager.CurrentLanguage = language;
                foreach (var key in keys)
                {
                    string text = LocalizationManager.GetString(key);
                    // TryGetValue leaves count at 0 for keys not listed, so their texts must
                    // contain no placeholders at all.
                    Arguments.TryGetValue(key, out int count);
                    var placeholders = Regex.Matches(text, "\\{(\\d+)\\}").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(i => i);
                    // The pattern rejects texts such as "DetectionCompleted", which read as an
                    // untranslated key rather than a sentence.
                    Assert.True(text.Trim().Length > 0 && !Regex.IsMatch(text, "^[A-Z][a-z]+[A-Z]"), $"{language} {key}: {text}");
                    // Placeholders are de-duplicated and sorted, so for ConfigDetected (5) the
                    // text must use each of {0} through {4} at least once and nothing else, in any
                    // order.
                    Assert.True(placeholders.SequenceEqual(Enumerable.Range(0, count)), $"{language} {key}: {text}");
                }
            }
        }
        finally { LocalizationManager.CurrentLanguage = saved; }
    }
}
