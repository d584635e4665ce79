/*
 * What is wrong with the owner form on first run, one value per field check, in the order of the
 * form: the owner's name, the username, the repeated password, and the password being too short
 * or too easy.
 */
namespace Meltedex.Billing.Services;

public enum OwnerProblem
{
    Name,
    Username,
    Mismatch,
    ShortPassword,
    EasyPassword
}
