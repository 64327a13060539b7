/*
 * The pinned OCR language catalog that ships with the program: Tesseract's tessdata_fast models at
 * one pinned commit, one row per language with its display name, trained-data code, file size
 * and SHA-256. Every pack is fetched by the same file name from two pinned sources, primary
 * first. Sizes and hashes are those of the files at that commit (as carried unchanged by Debian's
 * tesseract-ocr-<lang> 4.1.0 packages).
 */
namespace BraroFen.Models;

public static class OcrLanguageCatalog
{
    public const string ModelSet = "tessdata_fast";

    public const string PinnedReference = "65727574dfcd264acbb0c3e07860e4e9e9b22185";

    public const string PrimarySourceRoot = "https://tessdata-raw.example/tesseract-ocr/tessdata_fast/" + PinnedReference + "/";

    public const string FallbackSourceRoot = "https://engine-assets.example/ocr/tessdata_fast/" + PinnedReference + "/";

    public static OcrLanguageManifest Pinned { get; } = new(
        ModelSet,
        PinnedReference,
        [
            Pack("English",              "eng",      4_113_088,  "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2"),
            Pack("Turkish",              "tur",      4_550_554,  "7393381111E1152420FC4092CB44EEF4237580D21B92BF30D7D221AAD192C6B7"),
            Pack("German",               "deu",      1_525_436,  "19D219BBB6672C869D20A9636C6816A81EB9A71796CB93EBE0CB1530E2CDB22D"),
            Pack("Spanish",              "spa",      2_294_433,  "6F2E04D02774A18F01BED44B1111F2CD7F3BA7AC9DC4373CD3F898A40EA6B464"),
            Pack("French",               "fra",      1_130_365,  "CED037562E8C80C13122DECE28DD477D399AF80911A28791A66A63AC1E3445CA"),
            Pack("Italian",              "ita",      2_701_314,  "B8F89E1E785118DAC4D51AE042C029A64EDB5C3EE42EF73027A6D412748D8827"),
            Pack("Portuguese",           "por",      1_982_756,  "C4932B937207A9514B7514D518B931A99938C02A28A5A5A553F8599ED58B7DEB"),
            Pack("Russian",              "rus",      3_861_738,  "E16E5E036CCE1D9EC2B00063CF8B54472625B9E14D893A169E2B0DEDEB4DF225"),
            Pack("Arabic",               "ara",      1_432_056,  "E3206D3DC87FD50C24A0FB9F01838615911D25168F4E64415244B67D2BB3E729"),
            Pack("Hebrew",               "heb",      961_404,    "11F9E43AB227F786352A50F75C94C2E9906F1BABA86D93276DA19DA7CE0904DB"),
            Pack("Hindi",                "hin",      1_122_751,  "4C73FFC59D497C186B19D1E90F5D721D678EA6B2E277B719BEE4E2AF12271825"),
            Pack("Indonesian",           "ind",      1_122_661,  "69786901DA87AB8766C1EA7FBB10B28F2110C14DA3F6C8F2735DF131FBA95D88"),
            Pack("Japanese",             "jpn",      2_471_260,  "1F5DE9236D2E85F5FDF4B3C500F2D4926F8D9449F28F5394472D9E8D83B91B4D"),
            Pack("Korean",               "kor",      1_677_415,  "6B85E11D9BBF07863B97B3523B1B112844C43E713DF8B66418A081FD1060B3B2"),
            Pack("Vietnamese",           "vie",      531_275,    "79DF64CAF7BCFB2A27DF5042ECB6121E196EADA34DA774956995747636D5BFA1"),
            Pack("Chinese (Simplified)", "chi_sim",  2_469_156,  "A5FCB6F0DB1E1D6D8522F39DB4E848F05984669172E584E8D76B6B3141E1F730")
        ]);

    private static OcrLanguagePack Pack(string displayName, string code, long expectedSize, string sha256)
    {
        var fileName = code + ".traineddata";
        return new OcrLanguagePack(
            displayName,
            code,
            PrimarySourceRoot + fileName,
            expectedSize,
            sha256,
            string.Empty,
            string.Empty,
            OcrLanguageInstallState.NotInstalled,
            [PrimarySourceRoot + fileName, FallbackSourceRoot + fileName]);
    }
}
