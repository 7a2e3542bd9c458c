namespace LCThirdPerson
{
    /// <summary>
    /// Test double of a third-person mod, found by name as ProtogenUtil looks for one.
    /// </summary>
    public class ThirdPersonPlugin
    {
        public static ThirdPersonPlugin Instance { get; set; }
        public bool Enabled { get; set; }
    }
}
