namespace AinCert.Core;

/// <summary>The four CAs of a hierarchy; each name is also its file name under ca/, keys/ and crl/.</summary>
public enum CaSlotKind { Root, CodeSigningCA, InternalTlsCA, AgentIdentityCA }
