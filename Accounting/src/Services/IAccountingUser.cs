/*
 * Supplies a user name to accounting services through a single read-only property.
 */
namespace Accounting.Services;

public interface IAccountingUser
{
    string UserName { get; }
}
