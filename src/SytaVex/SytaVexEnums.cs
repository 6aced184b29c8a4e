/*
 * Race, gender, skin, facial-hair, element and head-covering choices, kept in the SytaVex
 * namespace apart from MMO.
 */
namespace SytaVex
{
    public enum Race { Human, Elf }
    public enum Gender { Male, Female }
    public enum SkinColor { White, Brown, Black, Elf }
    public enum FacialHair { Yes, No }
    public enum Elements { Yes, No }
    public enum HeadCovering { HeadCoverings_Base_Hair, HeadCoverings_No_FacialHair, HeadCoverings_No_Hair }
}
