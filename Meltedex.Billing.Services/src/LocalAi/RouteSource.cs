/*
 * Which part produced the route behind an Ask Meltedex answer: the rules, the model, or the rules
 * after the model declined.
 */
namespace Meltedex.Billing.Services.LocalAi;

public enum RouteSource
{
    Rules,
    Model,
    ModelDeclined,
}
