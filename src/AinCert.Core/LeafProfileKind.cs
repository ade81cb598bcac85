namespace AinCert.Core;

public enum LeafProfileKind { CodeSigning, InternalTls, AgentIdentity }
