/*
 * The callbacks that a module which finds and drives devices raises to its owner: console traces,
 * devices added and updated, errors, exceptions and an invalid address.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action<string> onError;
        public Action<string, Exception> onException;
        public Action onInvalidIP;

        public virtual bool isOnline => false;

        public virtual void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBaseActions.Dispose()");
        }
    }
}
