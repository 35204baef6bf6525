/*
 * Registers each of the three implementations as a singleton, so every resolver shares one
 * instance; returning services lets registration calls chain.
 */
using Microsoft.Extensions.DependencyInjection;

namespace NorroFen.Security;

/// <summary>
/// 보안 구성요소(AES‑256‑GCM/ECDH/PBKDF2)를 DI에 싱글턴으로 등록한다.
/// </summary>
public static class SecurityServiceCollectionExtensions
{
    public static IServiceCollection AddEvdebexSecurity(this IServiceCollection services)
    {
        services.AddSingleton<IAeadCipher, AesGcmCipher>();
        services.AddSingleton<IKeyExchange, EcdhKeyExchange>();
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        return services;
    }
}
