static class ReleasePublicKey
{
    // The public half of tests/test-release-key.xml: tests sign their own releases with it.
    internal const string Xml = "<RSAKeyValue><Modulus>lze+8JucpfXA20XoY3g2xR/YqmZZC9SCIBB9rACVq0f5OSl9Z9GgFV6PuoU3IaNMPw9AeIp/89SXq0yq0Fl8mGSOoAMO6GMfF7DVNvE1oO4lmez0dLdkNPTfU3VTooyyOUna+hW/H8uM+gasZHHvAV7NC7tC1LR8K/IWjnCdGhfxX+ZqiaGRJB/ERS+NSgjiF5XXJL/yv7duSGJC1m0rbohUVRsQRaqVPR1RR9B1dCSkE/5x6KlmVNQhFoPJGUgfeYSj7wV5xHCWtvJPJxOfZNnEPl6t45/1e1DiTDryfyTGWAIBg15+132pzhhkE2LdhNMmn4sSSoJ73wqLZAXkEw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
