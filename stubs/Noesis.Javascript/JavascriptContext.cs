/*
 * Stand-in for Noesis.Javascript's JavascriptContext: runs a script with Jint and gives back the
 * value of its last statement as a .NET object.
 */
using System;
using Jint;

namespace Noesis.Javascript
{
    public class JavascriptContext : IDisposable
    {
        private readonly Engine _engine = new Engine();

        public object Run(string script)
        {
            return _engine.Evaluate(script).ToObject();
        }

        public void Dispose()
        {
            _engine.Dispose();
        }
    }
}
