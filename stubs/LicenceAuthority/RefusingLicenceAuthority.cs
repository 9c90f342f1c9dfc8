// Stand-in for the licence authority, which always refuses. The real authority (an outside
// service) is not available here, so no activation code, key, setting, date or option passes this
// check: local activation always fails and the trial (or its expiry) keeps deciding the features.
using FacadePM.Application.Admin;

namespace FacadePM.Stubs.LicenceAuthority;

public sealed class RefusingLicenceAuthority : ILicenceAuthority
{
    public Task<LicenceAuthorityDecision> VerifyActivationAsync(LicenceActivationRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new LicenceAuthorityDecision(false,
            "The activation code could not be verified by the licence authority. The licence was not changed."));
}
