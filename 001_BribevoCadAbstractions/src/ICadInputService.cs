namespace Bribevo.Cad.Abstractions
{
    public interface ICadInputService
    {
        /// <summary>
        /// Null when no string was obtained.
        /// </summary>
        string PromptForString(string promptMessage);
    }
}
