/*
 * Checks that TrustedKeyPolicy.ForRelease returns the PEM of a matching production key by kid. It
 * throws InvalidOperationException for test-only keys, a mix of production and test keys, an empty
 * set, and a newly generated key under a production-looking kid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixveren.Licensing.Net48.Config;
using Xunit;
namespace Ixveren.Licensing.Net48.Tests;

public class TrustedKeyPolicyTests
{
    [Fact]
    public void ForReleaseTrustsOnlyProductionKeysThatMatchTheirFingerprint()
    {
        var prod = new TestKey("prod-test-1");
        Assert.Equal(prod.Pem, TrustedKeyPolicy.ForRelease(prod.Keys)["prod-test-1"]);
        var mixed = prod.Keys.Concat(new TestKey("test-1").Keys).ToDictionary(k => k.Key, k => k.Value);
        foreach (var keys in new[] { new TestKey("test-1").Keys, mixed, new Dictionary<string, string>(), new TestKey("azure-prod-2026-1").Keys })
            Assert.Throws<InvalidOperationException>(() => TrustedKeyPolicy.ForRelease(keys));
    }
}
