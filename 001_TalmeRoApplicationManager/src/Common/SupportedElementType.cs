namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// The kinds of value a StateData node carries.
    /// </summary>
    public enum SupportedElementType
    {
        Undefined,
        Dictionary,
        List,
        String,
        Int,
        Bool,
        Null,
    }
}
