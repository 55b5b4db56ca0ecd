/*
 * Event data carrying a token string, stored as given, including null.
 */
using System;

namespace XTRemote.Server
{
    internal class TokenChangedEventArgs:EventArgs
    {
        internal String Token { get; private set; }
        internal TokenChangedEventArgs(String token) : base()
        {
            this.Token = token;
        }
    }
}
