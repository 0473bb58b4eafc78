using System.Buffers.Text;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BountyTrainer.Client;

/// <summary>The assertion as the server's verify endpoint reads it; every binary value is base64url.</summary>
public sealed record SecurityKeyAssertion(string Id, string RawId, string Type, SecurityKeyAssertionResponse Response);

public sealed record SecurityKeyAssertionResponse(string AuthenticatorData, string ClientDataJSON, string Signature, string? UserHandle);

/// <summary>
/// Security-key sign-in through Windows' own WebAuthn API (webauthn.dll), which shows the system
/// prompt and talks to the key. The structures follow webauthn.h at version 1, which every
/// Windows that has the DLL accepts.
/// </summary>
public static class WebAuthn
{
    private const string Dll = "webauthn.dll";

    private const uint ClientDataVersion = 1;
    private const uint CredentialVersion = 1;
    private const uint GetAssertionOptionsVersion = 1;
    private const string CredentialTypePublicKey = "public-key";
    // The request was cancelled by the person or timed out; Windows reports both the same way.
    private const int UserCancelled = unchecked((int)0x80090036);

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientData
    {
        public uint Version;
        public uint ClientDataJsonSize;
        public nint ClientDataJson;
        public nint HashAlgId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public uint Version;
        public uint IdSize;
        public nint Id;
        public nint CredentialType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credentials
    {
        public uint Count;
        public nint Items;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Extensions
    {
        public uint Count;
        public nint Items;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GetAssertionOptions
    {
        public uint Version;
        public uint TimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public uint AuthenticatorAttachment;
        public uint UserVerificationRequirement;
        public uint Flags;
    }

    /// <summary>The leading members of WEBAUTHN_ASSERTION, which keep their place in every version.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Assertion
    {
        public uint Version;
        public uint AuthenticatorDataSize;
        public nint AuthenticatorData;
        public uint SignatureSize;
        public nint Signature;
        public Credential Credential;
        public uint UserIdSize;
        public nint UserId;
    }

    [DllImport(Dll, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorGetAssertion(nint hWnd, string rpId, ref ClientData clientData,
        ref GetAssertionOptions options, out nint assertion);

    [DllImport(Dll)]
    private static extern void WebAuthNFreeAssertion(nint assertion);

    [DllImport(Dll)]
    private static extern nint WebAuthNGetErrorName(int hr);

    /// <summary>True where webauthn.dll and its assertion call are present.</summary>
    public static bool IsAvailable() =>
        // Probed by hand so that a system without the DLL, any OS but Windows included, answers
        // false instead of throwing at the first call.
        OperatingSystem.IsWindows()
        && NativeLibrary.TryLoad(Dll, out var lib)
        && NativeLibrary.TryGetExport(lib, nameof(WebAuthNAuthenticatorGetAssertion), out _);

    /// <summary>
    /// Asks Windows for an assertion for <paramref name="rpId"/> over the allowed credential ids
    /// (an empty list lets any key for the RP answer). Blocks until the person finishes with the
    /// system prompt, so it runs off the UI thread.
    /// </summary>
    public static SecurityKeyAssertion GetAssertion(nint ownerWindow, string rpId, string origin, string challenge,
        List<byte[]> allowCredentials, string userVerification, int timeoutMs)
    {
        var clientDataJson = JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.get", challenge, origin });
        // Everything handed to Windows lives in unmanaged memory until the call returns.
        var allocations = new List<nint>();
        nint Copy(byte[] bytes)
        {
            var p = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            allocations.Add(p);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }
        nint Text(string s)
        {
            var p = Marshal.StringToHGlobalUni(s);
            allocations.Add(p);
            return p;
        }

        nint result = 0;
        try
        {
            var clientData = new ClientData
            {
                Version = ClientDataVersion,
                ClientDataJsonSize = (uint)clientDataJson.Length,
                ClientDataJson = Copy(clientDataJson),
                HashAlgId = Text("SHA-256")
            };

            int size = Marshal.SizeOf<Credential>();
            nint items = allowCredentials.Count == 0 ? 0 : Marshal.AllocHGlobal(size * allowCredentials.Count);
            if (items != 0) allocations.Add(items);
            for (int i = 0; i < allowCredentials.Count; i++)
            {
                Marshal.StructureToPtr(new Credential
                {
                    Version = CredentialVersion,
                    IdSize = (uint)allowCredentials[i].Length,
                    Id = Copy(allowCredentials[i]),
                    CredentialType = Text(CredentialTypePublicKey)
                }, items + i * size, false);
            }

            var options = new GetAssertionOptions
            {
                Version = GetAssertionOptionsVersion,
                TimeoutMilliseconds = (uint)Math.Max(0, timeoutMs),
                CredentialList = new Credentials { Count = (uint)allowCredentials.Count, Items = items },
                UserVerificationRequirement = userVerification switch
                {
                    "required" => 1u,
                    "preferred" => 2u,
                    "discouraged" => 3u,
                    _ => 0u // any
                }
            };

            int hr = WebAuthNAuthenticatorGetAssertion(ownerWindow, rpId, ref clientData, ref options, out result);
            if (hr != 0)
            {
                var name = Marshal.PtrToStringUni(WebAuthNGetErrorName(hr));
                throw new ApiException(0, hr == UserCancelled || name == "NotAllowedError"
                    ? "The security key request was cancelled or timed out."
                    : $"Your security key could not sign you in ({name ?? hr.ToString("X8")}).");
            }

            var a = Marshal.PtrToStructure<Assertion>(result);
            var id = Base64Url.EncodeToString(Bytes(a.Credential.Id, a.Credential.IdSize));
            return new SecurityKeyAssertion(id, id, CredentialTypePublicKey, new SecurityKeyAssertionResponse(
                Base64Url.EncodeToString(Bytes(a.AuthenticatorData, a.AuthenticatorDataSize)),
                Base64Url.EncodeToString(clientDataJson),
                Base64Url.EncodeToString(Bytes(a.Signature, a.SignatureSize)),
                a.UserIdSize == 0 ? null : Base64Url.EncodeToString(Bytes(a.UserId, a.UserIdSize))));
        }
        finally
        {
            if (result != 0) WebAuthNFreeAssertion(result);
            foreach (var p in allocations) Marshal.FreeHGlobal(p);
        }
    }

    private static byte[] Bytes(nint p, uint size)
    {
        var bytes = new byte[size];
        if (size > 0) Marshal.Copy(p, bytes, 0, (int)size);
        return bytes;
    }
}
