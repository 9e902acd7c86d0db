/*
 * Holds the WebSocket URL for a browser debugging connection and carries no behavior of its own.
 */
using System;
using System.Net.WebSockets;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class ChromeConnection
    {
        internal String WebSocketUrl;

        public ChromeConnection()
        {
        }
    }
}
