/*
 * Settings bound from the CaliforniaAIDRestConfig section, which the dependency factory registers
 * as the IRestClientConfiguration: base address, timeout, HTTPS and certificate options, and gzip
 * decompression.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;

namespace Braroro.Elvovia.TC.Omnia.FluxAdapter.Config;

[ConfigSection("CaliforniaAIDRestConfig")]
public class CaliforniaAIDRestConfig : IRestClientConfiguration
{
    public bool UseGzipAutomaticDecompression { get; set; } = default!;
    public string BaseAddress { get; set; } = default!;
    public int Timeout { get; set; } = default!;
    public bool BypassHttps { get; set; } = default!;
    public bool UseHttps { get; set; } = default!;
    public string SecurityCertificationPath { get; set; } = default!;
    public string SecurityCertificationPassword { get; set; } = default!;
}
