// Stand-in for Amazon.CognitoIdentity.CognitoAWSCredentials (AWSSDK.CognitoIdentity is not served here; the
// sign-in service is not rebuilt): yields the standard AWS_ACCESS_KEY_ID / AWS_SECRET_ACCESS_KEY environment credentials.
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : AWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region) { }

        // Read at each call, as the real one refreshes; throws if the environment holds no credentials.
        public override ImmutableCredentials GetCredentials() => new EnvironmentVariablesAWSCredentials().GetCredentials();
    }
}
