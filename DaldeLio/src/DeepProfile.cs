using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using static System.Net.Mime.MediaTypeNames;

namespace DaldeLio;

// One declarative profile: its claims, connection and recipe.
public sealed record DeepProfile(
    string ProfileId,
    string ComponentVersion,
    string Summary,
    DeepClaim[] Claims,
    DeepConnection Connection,
    DeepRecipe Recipe);
