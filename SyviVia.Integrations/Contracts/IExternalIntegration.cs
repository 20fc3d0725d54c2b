/*
 * Declares a contract exposing an integration's name and whether it is configured.
 */
namespace SyviVia.Integrations.Contracts;

public interface IExternalIntegration
{
    string Name { get; }
    bool IsConfigured { get; }
}
