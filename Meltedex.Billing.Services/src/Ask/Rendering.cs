namespace Meltedex.Billing.Services.Ask;
