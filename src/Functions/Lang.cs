namespace InstaladorBeldafen.Functions
{
    /// <summary>Idiomas da interface do assistente.</summary>
    public enum Lang
    {
        PtPt,
        En,
    }
}
