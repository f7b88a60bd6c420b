namespace Bribevo.Cad.Abstractions
{
    public interface ICadCommandExecutor
    {
        void Execute(string commandText);
    }
}
