namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The CAT values of X-Forefront-Antispam-Report (stored in header_cat) under the names ComputeFolderStat uses; each member is the CAT value of that name, so both read the same stored numbers.
    /// </summary>
    public enum ASF_CAT
    {
        CAT_Bulk = CAT.BULK,
        CAT_Dimp = CAT.DIMP,
        CAT_Gimp = CAT.GIMP,
        CAT_HPhsh = CAT.HPHSH,
        CAT_Hspm = CAT.HSPM,
        CAT_Malw = CAT.MALW,
        CAT_Phsh = CAT.PHSH,
        CAT_Spm = CAT.SPM,
        CAT_Spoof = CAT.SPOOF,
        CAT_Uimp = CAT.UIMP,
        CAT_Amp = CAT.AMP,
        CAT_SAP = CAT.SAP,
        CAT_Ftbp = CAT.FTBP,
        CAT_OSPM = CAT.OSPM,
        CAT_INTOS = CAT.INTOS,
        CAT_Bimp = CAT.BIMP
    }
}
