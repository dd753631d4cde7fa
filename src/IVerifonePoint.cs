namespace MelveDex.Engine.Plugin.Verifone.Point
{
    /// <summary>
    /// The paired terminal's data, kept by VerifonePoint.
    /// </summary>
    public interface IVerifonePoint
    {
        string EntryCode { get; set; }
        string MacLabel { get; set; }
        string MAC { get; set; }
        int MacCounter { get; set; }
        int IncrAndReturnCounter();
        string CalculateMacOfCounterReturnBase64String(string counter);
    }
}
