namespace _valmeTia
{
    /// <summary>The draw style (standard / İller Bankası) the palette works in; read by the network editor when it places labels.</summary>
    public static class InfraDrawStyleContext
    {
        public static InfraDrawStyle CurrentStyle { get; set; } = InfraDrawStyle.Standard;
        public static bool IsIllerBankasi => CurrentStyle == InfraDrawStyle.IllerBankasi;
    }
}
