/*
 * Holds a character's chosen look and class as serializable indices into parallel lookup tables,
 * along with gender-aware helpers. SetGender and both randomizers keep the rule that a female
 * profile has no beard and draws hair only from a restricted set. RandomizeAppearance keeps gender
 * and class, while Random rolls them as well. BeardIndex merges the bool beard with beardStyle, so
 * either form yields the style to show.
 */
using System;
using UnityEngine;

namespace MMO
{
    /// <summary>
    /// Karakter yaratıcıda seçilen görünüm + sınıf verisi.
    /// </summary>
    [Serializable]
    public class CharacterProfile
    {
        public string name = "";
        /// <summary>
        /// SetGender maps any value other than 1 to 0, and Random produces only 0 or 1.
        /// </summary>
        public int gender;   // 0 erkek, 1 kadın
        public int classId;  // 0 savaşçı, 1 büyücü, 2 okçu
        public int skin;     // SkinTints index
        public int hair;     // HeroOutfits.HairNames index
        public int hairColor = 1;
        public bool beard;    // eski kayıtlarla uyum; artık BeardIndex yayımlar
        public int beardStyle;// HeroOutfits.BeardNames; kadında 0
        public int face;      // HeroOutfits.FaceNames index
        /// <summary>
        /// Index into BuildNames and BuildScales; the default of 1 picks Vector3.one, which means
        /// no scaling.
        /// </summary>
        public int build = 1; // BuildNames index; normal = mevcut model ölçüsü

        public bool IsFemale => gender == 1;
        /// <summary>
        /// beardStyle wins when it is set, and otherwise a true beard maps to style 1. Example:
        /// beardStyle 0 with beard true gives 1, while beardStyle 3 gives 3 whatever beard holds.
        /// </summary>
        public int BeardIndex => beardStyle > 0 ? beardStyle : (beard ? 1 : 0);
        public static string[] HairNames => HeroOutfits.HairNames;

        public static readonly Color[] HeroSkinColors =
            { new Color(1.00f, 0.80f, 0.68f), new Color(0.97f, 0.82f, 0.76f),
              new Color(0.82f, 0.64f, 0.46f), new Color(0.56f, 0.41f, 0.31f) };
        public static readonly string[] BuildNames = { "İnce", "Normal", "İri" };
        public static readonly Vector3[] BuildScales =
            { new Vector3(0.94f, 0.98f, 0.94f), Vector3.one, new Vector3(1.07f, 1.03f, 1.07f) };

        /// <summary>
        /// Parallel to SkinNames; skin indexes both arrays.
        /// </summary>
        public static readonly Color[] SkinTints =
            { new Color(1.00f, 1.00f, 1.00f), new Color(1.35f, 1.28f, 1.22f),
              new Color(1.15f, 1.05f, 0.95f), new Color(0.72f, 0.60f, 0.52f) };
        public static readonly string[] SkinNames = { "Doğal", "Açık", "Buğday", "Koyu" };

        /// <summary>
        /// Parallel to HairColorNames; hairColor indexes both arrays.
        /// </summary>
        public static readonly Color[] HairColors =
            { new Color(0.08f, 0.07f, 0.07f), new Color(0.32f, 0.18f, 0.10f),
              new Color(0.95f, 0.80f, 0.45f), new Color(0.75f, 0.20f, 0.10f),
              new Color(0.95f, 0.95f, 0.92f), new Color(0.25f, 0.35f, 0.85f) };
        public static readonly string[] HairColorNames =
            { "Siyah", "Kahve", "Sarı", "Kızıl", "Beyaz", "Mavi" };

        public static readonly string[] ClassNames = { "Savaşçı", "Büyücü", "Okçu" };
        /// <summary>
        /// Default gender for each class index, parallel to ClassNames.
        /// </summary>
        public static readonly int[] ClassDefaultGender = { 0, 1, 1 };

        // Kadın rastgelesinde yalnız bu saç modelleri ve renkleri gelsin
        private static readonly int[] FemaleRandomHair = { 4, 5, 6, 7, 8 };
        /// <summary>
        /// Indices into HairColors; index 4 is never rolled for a female.
        /// </summary>
        private static readonly int[] FemaleRandomHairColor = { 0, 1, 2, 3, 5 };

        /// <summary>
        /// A shallow copy is enough, because every field is a value type or an immutable string.
        /// </summary>
        public CharacterProfile Clone() => (CharacterProfile)MemberwiseClone();

        /// <summary>Cinsiyete uygun varsayılan saç.</summary>
        public static int DefaultHair(int gender) => gender == 1 ? 6 : 0;

        /// <summary>Cinsiyet değişince o an eşleşen varsayılan saç sıfırlanır.</summary>
        public void SetGender(int g)
        {
            g = g == 1 ? 1 : 0;
            if (g == gender) return;
            // Only hair still at the old gender's default is swapped, so a chosen style survives.
            // Example: a male with hair 0 who switches to female gets 6, while hair 3 stays 3.
            if (hair == DefaultHair(gender)) hair = DefaultHair(g);
            gender = g;
            if (g == 1) { beard = false; beardStyle = 0; }
        }

        /// <summary>
        /// Ten, yüz, yapı, saç ve sakalı rastgele değiştirir; cinsiyet ve sınıf
        /// korunur. Kadında sakal yok.
        /// </summary>
        public void RandomizeAppearance()
        {
            skin = UnityEngine.Random.Range(0, SkinTints.Length);
            face = UnityEngine.Random.Range(0, HeroOutfits.FaceNames.Length);
            // Range with int bounds excludes the maximum, so this gives 0 to 2, matching the three
            // BuildNames.
            build = UnityEngine.Random.Range(0, 3);
            if (gender == 1)
            {
                hair = FemaleRandomHair[UnityEngine.Random.Range(0, FemaleRandomHair.Length)];
                hairColor = FemaleRandomHairColor[UnityEngine.Random.Range(0, FemaleRandomHairColor.Length)];
                beard = false;
                beardStyle = 0;
            }
            else
            {
                hair = UnityEngine.Random.Range(0, HeroOutfits.HairNames.Length);
                hairColor = UnityEngine.Random.Range(0, HairColors.Length);
                beardStyle = UnityEngine.Random.Range(0, HeroOutfits.BeardNames.Length);
                // Keeps beard in step with beardStyle, so BeardIndex returns beardStyle either
                // way.
                beard = beardStyle > 0;
            }
        }

        public static CharacterProfile Random()
        {
            var p = new CharacterProfile
            {
                gender = UnityEngine.Random.Range(0, 2),
                classId = UnityEngine.Random.Range(0, ClassNames.Length),
                skin = UnityEngine.Random.Range(0, SkinTints.Length),
                hair = UnityEngine.Random.Range(0, HeroOutfits.HairNames.Length),
                face = UnityEngine.Random.Range(0, HeroOutfits.FaceNames.Length),
                hairColor = UnityEngine.Random.Range(0, HairColors.Length),
            };
            // The general rolls above are replaced for a female, so the result follows the same
            // female rules as RandomizeAppearance.
            if (p.gender == 1) // kadında erkek saç modelleri çıkmasın
            {
                p.hair = FemaleRandomHair[UnityEngine.Random.Range(0, FemaleRandomHair.Length)];
                p.hairColor = FemaleRandomHairColor[UnityEngine.Random.Range(0, FemaleRandomHairColor.Length)];
            }
            // The beard is rolled only for males; a female gets style 0 and beard false.
            p.beardStyle = p.gender == 0 ? UnityEngine.Random.Range(0, HeroOutfits.BeardNames.Length) : 0;
            p.beard = p.beardStyle > 0;
            p.build = UnityEngine.Random.Range(0, 3);
            return p;
        }
    }
}
