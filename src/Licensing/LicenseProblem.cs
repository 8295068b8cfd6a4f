namespace ControllerMapper.Licensing;

/// <summary>Why a licence is not Pro; each member but None is shown as License.Problem.&lt;member&gt;.</summary>
public enum LicenseProblem
{
    None,

    /// <summary>No usable answer came from the licence server.</summary>
    Unreachable,

    /// <summary>The server does not know the key, or refused it without a more specific reason.</summary>
    InvalidKey,

    /// <summary>The licence has expired.</summary>
    Expired,

    /// <summary>The licence was disabled by the store.</summary>
    Disabled,

    /// <summary>The key is already activated on as many machines as it allows.</summary>
    ActivationLimit,

    /// <summary>The key belongs to another store or product.</summary>
    WrongProduct,

    /// <summary>The answer lacks a token signed for this machine with the configured key.</summary>
    BadSignature,
}
