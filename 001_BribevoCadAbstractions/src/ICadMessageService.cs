namespace Bribevo.Cad.Abstractions
{
    public interface ICadMessageService
    {
        void WriteMessage(string message);
    }
}
