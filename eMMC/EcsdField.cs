namespace EmmcApiNameSpace
{
    /// <summary>
    /// Fields of the extended CSD register; each value is the field's byte index.
    /// </summary>
    public enum EcsdField
    {
        eCSD52_Background_Operation_Status = 52,
        eCSD143_GenPartSize1 = 143,
        eCSD144_GenPartSize1 = 144,
        eCSD145_GenPartSize1 = 145,
        eCSD146_GenPartSize2 = 146,
        eCSD147_GenPartSize2 = 147,
        eCSD148_GenPartSize2 = 148,
        eCSD149_GenPartSize3 = 149,
        eCSD150_GenPartSize3 = 150,
        eCSD151_GenPartSize3 = 151,
        eCSD152_GenPartSize4 = 152,
        eCSD153_GenPartSize4 = 153,
        eCSD154_GenPartSize4 = 154,
        eCSD155_Partitions_Setting_Completed = 155
    }
}
