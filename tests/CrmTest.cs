/*
 * Base of the test classes: each instance gets a fresh context from Host.Build and its
 * organization service. xUnit creates a new instance per test, so no test sees another test's
 * records. Get and All read every column.
 */
using System;
using System.Linq;
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Talvotra.Dordavex.CrmSolution.Example;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    /// <summary>
    /// Each test gets the in-memory CRM that the example's host builds, with the steps registered.
    /// </summary>
    public abstract class CrmTest
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the context already exists when
        /// the service is taken from it.
        /// </summary>
        protected readonly IXrmFakedContext context = Host.Build();
        protected readonly IOrganizationService service;

        protected CrmTest()
        {
            service = context.GetOrganizationService();
        }

        protected Entity Get(string entity, Guid id) => service.Retrieve(entity, id, new ColumnSet(true));

        protected Entity[] All(string entity) => service.RetrieveMultiple(new QueryExpression(entity) { ColumnSet = new ColumnSet(true) }).Entities.ToArray();

        /// <summary>
        /// The same localized label in language code 1049 is used both as the user label and as the
        /// only entry of the label list.
        /// </summary>
        protected static Label L(string text) => new Label(new LocalizedLabel(text, 1049), new[] { new LocalizedLabel(text, 1049) });
    }
}
