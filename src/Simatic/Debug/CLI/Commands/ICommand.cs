namespace AX.Simatic.Debug.CLI.Commands
{
    /// <summary>
    /// A command of the interactive loop, made by Parser from one input line.
    /// </summary>
    internal interface ICommand
    {
        void Execute();
    }
}
