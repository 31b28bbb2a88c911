using Qualetro.Shared;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Renders response templates. The fixture overloads keep a fixture_key to one bound value per
/// request, and repeated use of that key falls back to Bogus-generated data. The state overloads
/// add {{state.key}} lookups on top of the request variables.
/// </summary>
public interface IResponseProcessor
{
    /// <summary>
    /// Process template variables in response body.
    /// Variables: {{requestBody.field}}, {{pathParams.id}}, {{queryParams.x}}, {{headers.x}}, {{faker.field}}, {{random.*}}, {{request.*}}
    /// </summary>
    string ProcessTemplate(string template, RequestContext context);

    /// <summary>
    /// Fixture-aware render path. Same as <see cref="ProcessTemplate(string, RequestContext)"/>
    /// but reads fixture-tagged faker fields (RequestBody.fixture_* / PrimaryIds.fixture_* /
    /// NonPrimaryIds.fixture_*) from the supplied render context, falling through to Bogus
    /// when the fixture isn't bound or the same fixture_key is reused inside one request.
    /// </summary>
    string ProcessTemplate(string template, RequestContext context, IFixtureRenderContext fixtures);

    /// <summary>
    /// Process template variables including state variables.
    /// Additional variable: {{state.key}}
    /// </summary>
    string ProcessTemplateWithState(string template, RequestContext requestContext, StateContext stateContext);

    /// <summary>
    /// State-aware render path with the fixture sidecar.
    /// </summary>
    string ProcessTemplateWithState(
        string template,
        RequestContext requestContext,
        StateContext stateContext,
        IFixtureRenderContext fixtures);
}
