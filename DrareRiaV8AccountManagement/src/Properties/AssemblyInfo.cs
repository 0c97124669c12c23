using System.EnterpriseServices;

// The COM+ application that the setup window looks up by this key; a server application, so that it
// runs under its own identity, with component-level access checks for the "Domain operators" role.
[assembly: ApplicationID("D6747785-43B2-4F97-8D0D-906B591A5269")]
[assembly: ApplicationActivation(ActivationOption.Server)]
[assembly: ApplicationAccessControl(true, AccessChecksLevel = AccessChecksLevelOption.ApplicationComponent)]
