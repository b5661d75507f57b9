using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obrotro.Portica
{
    //
    // Summary:
    //   An aggregate structure that will run all handlers that have been registered,
    //   after service is done.
    //   * It is not a singleton because this is an internal structure.
    //
    class ExitHandlers
    {
        public delegate void Handler(Exception exception);

        List<Handler> _handlers;

        public ExitHandlers()
        {
            _handlers = new List<Handler>();
        }

        //
        // Summary:
        //   Endpoint functions for Register/Unregister.
        //     
        public void Register(Handler handler)
        {
            Trace.Assert(null != handler);

            if (null == handler)
                return;

            Trace.WriteLine(String.Format("ExitHandlers.Register:{0}", handler.Method.Name));
            if (_handlers.Contains(handler) == false)
                _handlers.Add(handler);
        }

        public void Unregister(Handler handler)
        {
            Trace.Assert(null != handler);

            if (null == handler)
                return;

            Trace.WriteLine(String.Format("ExitHandlers.Unregister:{0}", handler.Method.Name));
            _handlers.Remove(handler);
        }

        //
        // Summary:
        //   Called on service exit.
        //     
        public void Handle(Exception exception)
        {
            Trace.WriteLine(String.Format("ExitHandlers.Handle Entry"));
            foreach (Handler handler in _handlers)
            {
                if (null != handler)
                    handler(exception);
            }

            Trace.WriteLine(String.Format("ExitHandlers.Handle Exit"));
        }

    }
}
