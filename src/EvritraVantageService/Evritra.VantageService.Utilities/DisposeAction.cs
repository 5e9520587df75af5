/*
 * Runs the given action on Dispose, so a using block can end with it; every Dispose call runs it
 * again.
 */
namespace Evritra.VantageService.Utilities
{
    using System;

    public sealed class DisposeAction : IDisposable
    {
        private readonly Action _action;

        public DisposeAction(Action action)
        {
            this._action = action;
        }

        public void Dispose()
        {
            this._action();
        }
    }
}
