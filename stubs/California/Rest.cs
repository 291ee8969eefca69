// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions.Rest: the settings a REST client is made from.
namespace Braroro.Elvovia.TC.Libs.Abstractions.Rest
{
    public interface IRestClientConfiguration
    {
        bool UseGzipAutomaticDecompression { get; }

        string BaseAddress { get; }

        int Timeout { get; }

        bool BypassHttps { get; }

        bool UseHttps { get; }

        string SecurityCertificationPath { get; }

        string SecurityCertificationPassword { get; }
    }
}
