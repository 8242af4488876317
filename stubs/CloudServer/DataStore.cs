// Stand-in for the SiriusCAD cloud web service, not the real service: in-memory store of companies,
// identities (users and their accounts), guard-key records and sign-in tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace CloudServer
{
    /// <summary>
    /// Companies (with their roles areas and repositories), identities, guard-key records and tokens.
    /// New records get the next id and record version 1, each save increments the version,
    /// a save with another version than the stored one is refused (409).
    /// </summary>
    public class DataStore
    {
        private const int DefaultTokenDuration = 24 * 60 * 60;

        private readonly object _sync = new object();
        private readonly SortedDictionary<int, AmCompany> _companies = new SortedDictionary<int, AmCompany>();
        private readonly SortedDictionary<int, AmIdentity> _identities = new SortedDictionary<int, AmIdentity>();
        private readonly SortedDictionary<uint, AmGuardKey> _guardKeys = new SortedDictionary<uint, AmGuardKey>();
        private readonly Dictionary<string, (int IdentityId, DateTime Expires)> _tokens = new Dictionary<string, (int, DateTime)>(StringComparer.Ordinal);
        private int _lastCompanyId;
        private int _lastIdentityId;
        private int _lastItemId;

        #region Companies and roles areas

        public List<AmCompany> GetCompanies()
        {
            lock (_sync)
            {
                return _companies.Values.Select(Clone).ToList();
            }
        }

        public AmCompany SaveCompany(AmCompany company)
        {
            lock (_sync)
            {
                if (company.id.HasValue)
                {
                    if (!_companies.TryGetValue(company.id.Value, out AmCompany stored))
                    {
                        throw new StoreException(StatusCodes.Status404NotFound, $"Company {company.id} not found");
                    }
                    if (stored.recVersion != company.recVersion)
                    {
                        throw new StoreException(StatusCodes.Status409Conflict, $"Company {company.id} was changed by someone else (version {stored.recVersion})");
                    }
                    company.recVersion = stored.recVersion + 1;
                }
                else
                {
                    company.id = ++_lastCompanyId;
                    company.recVersion = 1;
                }

                company.nameResources = AssignItems(company.nameResources);
                company.propResources = AssignItems(company.propResources);
                company.rolesAreas = company.rolesAreas ?? new AmRolesArea[0];
                foreach (AmRolesArea rolesArea in company.rolesAreas)
                {
                    AssignRolesArea(rolesArea);
                }

                _companies[company.id.Value] = Clone(company);
                return Clone(company);
            }
        }

        public void DeleteCompany(int id)
        {
            lock (_sync)
            {
                if (!_companies.ContainsKey(id))
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"Company {id} not found");
                }
                if (_identities.Values.Any(identity => identity.companyId == id))
                {
                    throw new StoreException(StatusCodes.Status422UnprocessableEntity, $"Company {id} still has users");
                }
                _companies.Remove(id);
            }
        }

        public List<AmRolesArea> GetRolesAreas()
        {
            lock (_sync)
            {
                return _companies.Values.SelectMany(company => company.rolesAreas).Select(Clone).ToList();
            }
        }

        /// <summary>
        /// Repository of the given kind defined in a company, as the repository clients see it; null when there is none.
        /// </summary>
        public AmRepositoryInfo FindRepository(Guid id, ReposInterface reposInterface)
        {
            lock (_sync)
            {
                foreach (AmRolesArea rolesArea in _companies.Values.SelectMany(company => company.rolesAreas))
                {
                    foreach (AmRepository repository in rolesArea.repositories)
                    {
                        if (repository.reposInterface == reposInterface
                            && Guid.TryParse(repository.id, out Guid repositoryId) && repositoryId == id)
                        {
                            return CreateRepositoryInfo(rolesArea, repository);
                        }
                    }
                }
                return null;
            }
        }

        #endregion

        #region Identities

        public List<AmIdentity> GetIdentities()
        {
            lock (_sync)
            {
                return _identities.Values.Select(Clone).ToList();
            }
        }

        public AmIdentity SaveIdentity(AmIdentity identity)
        {
            lock (_sync)
            {
                if (!_companies.ContainsKey(identity.companyId))
                {
                    throw new StoreException(StatusCodes.Status422UnprocessableEntity, $"Company {identity.companyId} not found");
                }

                string login = identity.account?.login;
                if (identity.account != null && string.IsNullOrEmpty(login))
                {
                    throw new StoreException(StatusCodes.Status422UnprocessableEntity, "The account has no login");
                }
                if (login != null && _identities.Values.Any(other => other.id != identity.id && other.account?.login == login))
                {
                    throw new StoreException(StatusCodes.Status422UnprocessableEntity, $"Login '{login}' is already used");
                }

                AmIdentity stored = null;
                if (identity.id.HasValue)
                {
                    if (!_identities.TryGetValue(identity.id.Value, out stored))
                    {
                        throw new StoreException(StatusCodes.Status404NotFound, $"User {identity.id} not found");
                    }
                    if (stored.recVersion != identity.recVersion)
                    {
                        throw new StoreException(StatusCodes.Status409Conflict, $"User {identity.id} was changed by someone else (version {stored.recVersion})");
                    }
                    identity.recVersion = stored.recVersion + 1;
                }
                else
                {
                    identity.id = ++_lastIdentityId;
                    identity.recVersion = 1;
                }

                if (identity.employee != null)
                {
                    AmEmployee employee = identity.employee;
                    AssignId(() => employee.id, id => employee.id = id, () => employee.recVersion, v => employee.recVersion = v);
                    employee.nickNameResources = AssignItems(employee.nickNameResources);
                    employee.propResources = AssignItems(employee.propResources);
                }

                if (identity.account != null)
                {
                    AmAccount account = identity.account;
                    AssignId(() => account.id, id => account.id = id, () => account.recVersion, v => account.recVersion = v);
                    if (!string.IsNullOrEmpty(account.password))
                    {
                        account.salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                        account.passwordHash = HashPassword(account.salt, account.password);
                    }
                    else if (stored?.account != null)
                    {
                        // пароль не передан: остаётся прежний
                        account.salt = stored.account.salt;
                        account.passwordHash = stored.account.passwordHash;
                    }
                    account.password = null;
                }

                if (identity.license != null)
                {
                    AmLicense license = identity.license;
                    AssignId(() => license.id, id => license.id = id, () => license.recVersion, v => license.recVersion = v);
                    license.employeeId = identity.employee?.id;
                    license.licenseSegments = license.licenseSegments ?? new AmLicenseSegment[0];
                    foreach (AmLicenseSegment segment in license.licenseSegments)
                    {
                        AssignId(() => segment.id, id => segment.id = id, () => segment.recVersion, v => segment.recVersion = v);
                    }
                }

                identity.roles = identity.roles ?? new AmIdentityRoles[0];
                foreach (AmIdentityRoles roles in identity.roles)
                {
                    AssignId(() => roles.id, id => roles.id = id, () => roles.recVersion, v => roles.recVersion = v);
                }

                _identities[identity.id.Value] = Clone(identity);
                return Clone(identity);
            }
        }

        public void DeleteIdentity(int id)
        {
            lock (_sync)
            {
                if (!_identities.Remove(id))
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"User {id} not found");
                }
            }
        }

        public bool LoginExists(string login)
        {
            lock (_sync)
            {
                return _identities.Values.Any(identity => identity.account?.login == login);
            }
        }

        #endregion

        #region Guard keys

        public List<AmGuardKey> GetGuardKeys()
        {
            lock (_sync)
            {
                return _guardKeys.Values.Select(CloneGuardKey).ToList();
            }
        }

        public AmGuardKey SaveGuardKey(uint id, string login, string password)
        {
            lock (_sync)
            {
                if (_guardKeys.TryGetValue(id, out AmGuardKey key))
                {
                    key.recVersion = key.recVersion + 1;
                }
                else
                {
                    key = new AmGuardKey { id = id, recVersion = 1 };
                    _guardKeys[id] = key;
                }
                key.login = login;
                key.salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                key.passwordHash = HashPassword(key.salt, password);
                return CloneGuardKey(key);
            }
        }

        /// <summary>
        /// Checks the login and password of a guard key; null when the key is unknown.
        /// </summary>
        public bool? VerifyGuardKey(uint id, string login, string password)
        {
            lock (_sync)
            {
                if (!_guardKeys.TryGetValue(id, out AmGuardKey key))
                {
                    return null;
                }
                return key.login == login && key.passwordHash == HashPassword(key.salt, password ?? string.Empty);
            }
        }

        public void DeleteGuardKey(uint id)
        {
            lock (_sync)
            {
                if (!_guardKeys.Remove(id))
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"Guard key {id} not found");
                }
            }
        }

        #endregion

        #region Sign-in

        /// <summary>
        /// Checks an account's login and password and answers a new token; null when they are wrong.
        /// </summary>
        public string SignIn(string login, string password, int? duration)
        {
            lock (_sync)
            {
                AmIdentity identity = FindAccount(login, password);
                if (identity == null)
                {
                    return null;
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                int seconds = duration.HasValue && duration.Value > 0 ? duration.Value : DefaultTokenDuration;
                _tokens[token] = (identity.id.Value, DateTime.UtcNow.AddSeconds(seconds));
                return token;
            }
        }

        /// <summary>
        /// Identity of an Authorization header value ("Bearer token" or "Basic base64(login:password)"); null when none.
        /// </summary>
        public int? Authenticate(string authorization)
        {
            if (!AuthenticationHeaderValue.TryParse(authorization, out AuthenticationHeaderValue header) || string.IsNullOrEmpty(header.Parameter))
            {
                return null;
            }

            lock (_sync)
            {
                if (string.Equals(header.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    if (!_tokens.TryGetValue(header.Parameter, out var entry))
                    {
                        return null;
                    }
                    if (entry.Expires <= DateTime.UtcNow || !_identities.ContainsKey(entry.IdentityId))
                    {
                        _tokens.Remove(header.Parameter);
                        return null;
                    }
                    return entry.IdentityId;
                }

                if (string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase))
                {
                    string text;
                    try
                    {
                        text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
                    }
                    catch (FormatException)
                    {
                        return null;
                    }
                    int colon = text.IndexOf(':');
                    if (colon < 0)
                    {
                        return null;
                    }
                    return FindAccount(text.Substring(0, colon), text.Substring(colon + 1))?.id;
                }

                return null;
            }
        }

        #endregion

        #region Available resources

        /// <summary>
        /// Identity params of the caller and the repositories of every roles area in which it has roles.
        /// </summary>
        public AmAvailableResources GetAvailableResources(int identityId)
        {
            lock (_sync)
            {
                if (!_identities.TryGetValue(identityId, out AmIdentity identity))
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"User {identityId} not found");
                }
                _companies.TryGetValue(identity.companyId, out AmCompany company);

                var identityParams = new AmIdentityParams
                {
                    identityKind = IdentityKind.None,
                    id = identityId,
                    identityBehFlags = identity.behaviorFlags,
                    employeeId = identity.employee?.id ?? 0,
                    employeeDefaultLang = identity.employee?.defaultLang,
                    employeeNickNameResources = Clone(identity.employee?.nickNameResources ?? new AmLocalStringItem[0]),
                    companyId = identity.companyId,
                    companyDefaultLang = company?.defaultLang,
                    companyNameResources = Clone(company?.nameResources ?? new AmLocalStringItem[0]),
                    roles = identity.roles.Select(r => new AmRolesAreaRoles { rolesAreaId = r.rolesAreaId, roles = r.roles }).ToArray()
                };

                var cdu = new List<AmRepositoryRoles>();
                var fbCoded = new List<AmRepositoryRoles>();
                var lnTemplate = new List<AmRepositoryRoles>();
                foreach (AmIdentityRoles roles in identity.roles.Where(r => r.roles != Role.None))
                {
                    AmRolesArea rolesArea = _companies.Values.SelectMany(c => c.rolesAreas).FirstOrDefault(ra => ra.id == roles.rolesAreaId);
                    if (rolesArea == null)
                    {
                        continue;
                    }
                    foreach (AmRepository repository in rolesArea.repositories)
                    {
                        var repositoryRoles = new AmRepositoryRoles
                        {
                            RepositoryInfo = CreateRepositoryInfo(rolesArea, repository),
                            Roles = roles.roles
                        };
                        switch (repository.reposInterface)
                        {
                            case ReposInterface.CDU:
                                cdu.Add(repositoryRoles);
                                break;
                            case ReposInterface.FBCodedTemplate:
                                fbCoded.Add(repositoryRoles);
                                break;
                            case ReposInterface.LNTemplate:
                                lnTemplate.Add(repositoryRoles);
                                break;
                        }
                    }
                }

                return new AmAvailableResources
                {
                    identityParams = identityParams,
                    cduRepositoryRoles = cdu.ToArray(),
                    fbCodedTemplateRepositoryRoles = fbCoded.ToArray(),
                    lnTemplateRepositoryRoles = lnTemplate.ToArray()
                };
            }
        }

        #endregion

        #region Helpers

        private AmIdentity FindAccount(string login, string password)
        {
            if (string.IsNullOrEmpty(login))
            {
                return null;
            }
            foreach (AmIdentity identity in _identities.Values)
            {
                AmAccount account = identity.account;
                if (account != null && account.login == login && account.passwordHash != null
                    && account.passwordHash == HashPassword(account.salt, password ?? string.Empty))
                {
                    return identity;
                }
            }
            return null;
        }

        private static string HashPassword(string salt, string password)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }

        private static AmRepositoryInfo CreateRepositoryInfo(AmRolesArea rolesArea, AmRepository repository)
        {
            return new AmRepositoryInfo
            {
                id = repository.id,
                rolesAreaId = rolesArea.id ?? 0,
                behaviorFlags = repository.behaviorFlags,
                repositoryLocation = RepositoryLocation.Cloud,
                reposInterface = repository.reposInterface,
                repositoryDefaultLang = repository.defaultLang,
                nameResources = Clone(repository.nameResources),
                descResources = Clone(repository.descResources)
            };
        }

        private void AssignRolesArea(AmRolesArea rolesArea)
        {
            AssignId(() => rolesArea.id, id => rolesArea.id = id, () => rolesArea.recVersion, v => rolesArea.recVersion = v);
            rolesArea.nameResources = AssignItems(rolesArea.nameResources);
            rolesArea.descResources = AssignItems(rolesArea.descResources);
            rolesArea.repositories = rolesArea.repositories ?? new AmRepository[0];
            foreach (AmRepository repository in rolesArea.repositories)
            {
                if (!Guid.TryParse(repository.id, out Guid repositoryId) || repositoryId == Guid.Empty)
                {
                    repository.id = Guid.NewGuid().ToString();
                }
                repository.recVersion = repository.recVersion ?? 1;
                repository.nameResources = AssignItems(repository.nameResources);
                repository.descResources = AssignItems(repository.descResources);
            }
        }

        private T[] AssignItems<T>(T[] items) where T : AmLocalStringItem
        {
            items = items ?? new T[0];
            foreach (T item in items)
            {
                AssignId(() => item.id, id => item.id = id, () => item.recVersion, v => item.recVersion = v);
            }
            return items;
        }

        // новый элемент (id == null) получает следующий идентификатор и версию 1
        private void AssignId(Func<int?> getId, Action<int?> setId, Func<int?> getVersion, Action<int?> setVersion)
        {
            if (getId() == null)
            {
                setId(++_lastItemId);
                setVersion(1);
            }
            else if (getVersion() == null)
            {
                setVersion(1);
            }
        }

        private AmGuardKey CloneGuardKey(AmGuardKey key)
        {
            AmGuardKey copy = Clone(key);
            copy.identityId = _identities.Values.FirstOrDefault(identity => identity.guardKeyId == key.id)?.id;
            return copy;
        }

        private static T Clone<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        #endregion
    }
}
