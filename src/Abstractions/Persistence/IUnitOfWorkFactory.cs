/*
 * Produces unit-of-work instances through a single Create method.
 */
namespace PririVel.Abstractions.Persistence;

public interface IUnitOfWorkFactory
{
    IUnitOfWork Create();
}
