/*
 * Command-line example that builds and seeds the in-memory CRM, creates a lead from the first and
 * last name, and optionally sets its call result, which fires the registered Update step. It then
 * prints the lead's number, currency, owner, state and status, plus every opportunity in the
 * store. The exit code is 2 for too few arguments, 1 when a step throws
 * InvalidPluginExecutionException (its message is printed), and 0 otherwise.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Talvotra.Dordavex.CrmSolution.Example;

// Usage: dotnet run --project example -- <first name> <last name> [call result]
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <first name> <last name> [call result, e.g. 100000001]");
    return 2;
}

var context = Host.Build();
Host.Seed(context);
var service = context.GetOrganizationService();

try
{
    var leadId = service.Create(new Entity("lead") { ["firstname"] = args[0], ["lastname"] = args[1] });
    if (args.Length > 2)
    {
        // The third argument is taken as a raw option-set integer. This Update runs the
        // post-operation step with pre and post images, which may qualify, assign or disqualify
        // the lead.
        service.Update(new Entity("lead", leadId) { ["new_callresult"] = new OptionSetValue(int.Parse(args[2])) });
    }

    var lead = service.Retrieve("lead", leadId, new ColumnSet(true));
    // GetAttributeValue<int> yields 0 when new_number is absent. The state and status print empty
    // when unset, because of the ?. operator.
    Console.WriteLine($"Lead №{lead.GetAttributeValue<int>("new_number")}: currency {NameOf(lead, "transactioncurrencyid")}, "
        + $"owner {NameOf(lead, "ownerid")}, state {lead.GetAttributeValue<OptionSetValue>("statecode")?.Value}, "
        + $"status {lead.GetAttributeValue<OptionSetValue>("statuscode")?.Value}");

    // The context is fresh, so any opportunity listed here was created during this run, for
    // example by qualifying the lead.
    foreach (var opportunity in service.RetrieveMultiple(new QueryExpression("opportunity") { ColumnSet = new ColumnSet(true) }).Entities)
    {
        Console.WriteLine($"Opportunity №{opportunity.GetAttributeValue<int>("new_number")}: {opportunity.GetAttributeValue<string>("name")}, owner {NameOf(opportunity, "ownerid")}");
    }

    return 0;
}
catch (InvalidPluginExecutionException e)
{
    Console.WriteLine(e.Message);
    return 1;
}

// The name of the record a lookup points at, read from the record itself.
string NameOf(Entity record, string lookup)
{
    var reference = record.GetAttributeValue<EntityReference>(lookup);
    if (reference == null)
    {
        return "none";
    }

    var target = service.Retrieve(reference.LogicalName, reference.Id, new ColumnSet(true));
    // The attributes are tried in order and the first non-null one wins: a team gives name, a user
    // gives fullname and a currency gives currencyname. When none is set, the logical name and id
    // are printed instead.
    return new[] { "name", "fullname", "currencyname" }.Select(target.GetAttributeValue<string>).FirstOrDefault(n => n != null)
        ?? $"{reference.LogicalName} {reference.Id}";
}
