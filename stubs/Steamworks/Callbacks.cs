// Stand-in for the Steam API's callback plumbing (Steamworks): SteamAPI, Callback<T>, CallResult<T>.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        // Callbacks and call results wait here until RunCallbacks.
        internal static readonly List<Action> Queue = new List<Action>();

        /// <summary>Opens this copy's loopback socket. True when it could.</summary>
        public static bool Init() => Loopback.Start();

        /// <summary>Reads what arrived and fires the waiting callbacks and call results.</summary>
        public static void RunCallbacks()
        {
            if (!Loopback.Running) return;
            Loopback.Pump();
            var now = Queue.ToArray();
            Queue.Clear();
            foreach (var a in now) a();
        }

        public static void Shutdown() => Loopback.Stop();
    }

    /// <summary>A handler for one kind of callback; it stays registered while the object lives.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<Callback<T>> All = new List<Callback<T>>();
        readonly DispatchDelegate _func;

        Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            All.Add(cb);
            return cb;
        }

        internal static bool Registered => All.Count > 0;

        /// <summary>Queues value for every handler of T, fired at the next RunCallbacks.</summary>
        internal static void Post(T value)
        {
            SteamAPI.Queue.Add(() => { foreach (var cb in All.ToArray()) cb._func(value); });
        }
    }

    /// <summary>A handler for the result of one asynchronous call, bound by Set.</summary>
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        static readonly List<CallResult<T>> All = new List<CallResult<T>>();
        readonly APIDispatchDelegate _func;
        ulong _handle;

        CallResult(APIDispatchDelegate func) { _func = func; }

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            var cr = new CallResult<T>(func);
            All.Add(cr);
            return cr;
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            _handle = hAPICall.m_SteamAPICall;
        }

        /// <summary>Queues the result of call for whichever CallResult is set to it then.</summary>
        internal static void Post(SteamAPICall_t call, T value, bool ioFailure)
        {
            SteamAPI.Queue.Add(() =>
            {
                foreach (var cr in All.ToArray())
                    if (cr._handle == call.m_SteamAPICall)
                    {
                        cr._handle = 0;
                        cr._func(value, ioFailure);
                    }
            });
        }
    }
}
