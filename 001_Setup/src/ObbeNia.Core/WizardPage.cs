/*
 * The wizard's pages. Welcome comes first, so it is default(WizardPage).
 */
namespace ObbeNia.Core;

public enum WizardPage
{
    Welcome,
    License,
    Settings,
    DockerMigration,
    Summary,
    Progress,
    Result,
}
