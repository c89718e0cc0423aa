/*
 * Record holding a helper operation name, its argument list and a seconds value.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace DaldeLio;

internal sealed record CaptureHelperPlan(string Operation,string[] Arguments,int Seconds);
