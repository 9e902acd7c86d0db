/*
 * Holds a pairing code, its UTC expiry, an endpoint and an administrator session.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductSmsGatewayPairingResult
    {
        internal ProductAuthSession AdministratorSession;
        internal string PairingCode = "";
        internal DateTime ExpiresAtUtc;
        internal string Endpoint = "";
    }
}
