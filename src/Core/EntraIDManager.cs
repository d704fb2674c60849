/*
 * Builds one merged list of Entra ID users from configuration records that link directory groups
 * to EA groups. Records with the "All users of AD group" stereotype are grouped by their "Identity
 * name" tag. Each name is looked up in the configured connections to get a tenant, client id and
 * secret, and one Graph client is built per name. For each record, the named directory group is
 * resolved to an id and its members are paged through. Every user is folded into a
 * case-insensitive dictionary keyed by UPN and gains the EA groups taken from that record's ports.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using SyncAD.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Azure.Identity;

namespace SyncAD.Core
{
    class EntraIDManager
    {
        /// <summary>
        /// Shared configuration holder: it supplies the logger, the connection table, the Graph
        /// endpoints and the names of the user properties to read.
        /// </summary>
        private readonly ConfigManager _cm;

        public EntraIDManager(ConfigManager cm)
        {
            _cm = cm;
        }

        /// <summary>
        /// Returns a Graph client for one app registration, or null when building the credential or
        /// fetching a token throws, so callers must test for null. Requesting a token with the
        /// .default scope forces authentication here, so bad credentials fail before any query.
        /// Instance discovery is disabled, so the authority host from configuration is used as
        /// given.
        /// </summary>
        public GraphServiceClient GetGraphServiceClient(string tenantId, string clientId, string clientSecret)
        {
            try
            {
                // 1. Create a ClientSecretCredential object
                var options = new ClientSecretCredentialOptions { AuthorityHost = new Uri(_cm.ENTRAID_AUTHORITY_HOST), DisableInstanceDiscovery = true };
                var clientSecretCredential = new ClientSecretCredential(tenantId, clientId, clientSecret, options);

                // 2. Obtain a token to test credentials
                // This step is just to validate the credentials before initializing the client.
                var tokenRequestContext = new Azure.Core.TokenRequestContext(new[] { "https://graph.microsoft.com/.default" });
                clientSecretCredential.GetToken(tokenRequestContext);

                // 3. Create and return a GraphServiceClient object with the credential
                return new GraphServiceClient(clientSecretCredential, null, _cm.ENTRAID_GRAPH_URL);
            }
            catch (Exception e)
            {
                _cm.logger.Log("ERROR", "GetGraphServiceClient Authentication Fail: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// Consolida os dados do Entra ID par list. 
        /// </summary>
        public List<EntraIdUser> GetUsersMapping(List<SecurityConfiguration> rawMessages)
        {
            // A user found in several groups or connections appears once in the result, with the
            // union of their EA groups. For example, a user in group A (ports EA1) and group B
            // (ports EA1, EA2) ends with Groups [EA1, EA2].
            _cm.logger.Log("DEBUG", "Start GetUsersMapping");

            // Key = login (UPN), Value = EntraIdUser
            Dictionary<string, EntraIdUser> dict_aggregated_users = new Dictionary<string, EntraIdUser>(StringComparer.OrdinalIgnoreCase);

            // Records without the "Identity name" tag fall under an empty-string key, which then
            // goes through the connection lookup like any other name.
            var groupedBySource = rawMessages
                .Where(m => m.Stereotype == "All users of AD group")
                .GroupBy(m => m.TagValues != null && m.TagValues.ContainsKey("Identity name")
                    ? m.TagValues["Identity name"]
                    : string.Empty);

            foreach (var accountGroup in groupedBySource)
            {
                try
                {
                    string sSource = accountGroup.Key;

                    string tenantId = string.Empty;
                    string clientId = string.Empty;
                    string clientSecret = string.Empty;

                    // A name missing from CONNECTIONS is logged, and every record under that name
                    // is skipped.
                    if (_cm.CONNECTIONS.ContainsKey(sSource))
                    {
                        tenantId = _cm.CONNECTIONS[sSource]["tenantId"];
                        clientId = _cm.CONNECTIONS[sSource]["clientId"];
                        clientSecret = _cm.CONNECTIONS[sSource]["clientSecret"];
                    }
                    else
                    {
                        _cm.logger.Log("ERROR", "No configuration was found for: " + sSource + ", check the values in configuration EntraId configuration element to synchronize");
                        continue;
                    }

                    // One client is built per connection name and reused for all of that name's
                    // group records.
                    var graphClient = GetGraphServiceClient(tenantId, clientId, clientSecret);

                    if (graphClient == null)
                    {
                        _cm.logger.Log("ERROR", "GraphServiceClient fail for '" + sSource + "'. The associated synchonization cannot be performed");
                        continue;
                    }

                    foreach (var security in accountGroup)
                    {
                        _cm.logger.Log("INFO", "Processing group '" + security.Name + "' in account '" + sSource + "'");
                        // The group name is trimmed before lookup. A null or empty id, from no
                        // match or a failed lookup, skips this record with no message at this
                        // level.
                        string groupId = GetGroupIdByName(graphClient, security.Name.Trim());
                        if (!string.IsNullOrEmpty(groupId))
                        {
                            // 2. Obter os usuários do grupo usando o groupId
                            var users = GetUsersByGroupId(graphClient, groupId);

                            // EA group for this security
                            var eaGroups = security.Ports?
                                .Where(p => p.Stereotype == "Must be members of EA group")
                                .Select(p => p.Name.Trim())
                                .ToList() ?? new List<string>();

                            // EA groups come from ports with the "Must be members of EA group"
                            // stereotype. A record with no ports still adds its users, but with no
                            // groups.
                            foreach (var user in users)
                            {
                                string login = user.UserPrincipalName;
                                // Members without a UPN are skipped because the UPN is the
                                // dictionary key.
                                if (string.IsNullOrEmpty(login))
                                    continue;

                                // The first sighting of a UPN fixes the name and department. Later
                                // sightings, from another group or connection, only add groups.
                                if (!dict_aggregated_users.TryGetValue(login, out var aggregatedUser))
                                {
                                    // create new aggregated user
                                    aggregatedUser = new EntraIdUser
                                    {
                                        FirstName = GetUserPropertyValue(user, _cm.USER_FIRST_NAME),
                                        SurName = GetUserPropertyValue(user, _cm.USER_SUR_NAME),
                                        Login = login,
                                        Department = GetUserPropertyValue(user, _cm.USER_DEPARTMENT),
                                        Groups = new List<string>()
                                    };
                                    dict_aggregated_users[login] = aggregatedUser;
                                }

                                // add the EA groups the user does not have yet
                                foreach (var eaGroup in eaGroups)
                                {
                                    // List.Contains compares with ordinal case-sensitive equality,
                                    // so "EA1" and "ea1" would both be kept.
                                    if (!aggregatedUser.Groups.Contains(eaGroup))
                                    {
                                        aggregatedUser.Groups.Add(eaGroup);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ServiceException ex)
                {
                    // Either catch ends only the current connection's batch. Users gathered before
                    // the failure stay in the dictionary, and later connections still run.
                    _cm.logger.Log("ERROR", $"API error in {accountGroup.Key}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    _cm.logger.Log("ERROR", $"Total identity fail {accountGroup.Key}: {ex.Message}");
                }
            }

            // Empty when no record matches or every connection fails.
            return dict_aggregated_users.Values.ToList();
        }
        /// <summary>
        /// Reads a User property whose name comes from configuration, matched case-insensitively by
        /// reflection, so "department" finds Department. An empty name, an unknown property or a
        /// null value gives an empty string. Non-string values become text through ToString.
        /// </summary>
        private string GetUserPropertyValue(Microsoft.Graph.Models.User user, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return System.String.Empty;
            }

            var value = typeof(Microsoft.Graph.Models.User)
                .GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                ?.GetValue(user);

            return value?.ToString() ?? System.String.Empty;
        }

        /// <summary>
        /// Returns the id of the first group whose displayName equals the given name, or null on no
        /// match or on any exception. The call blocks the thread until the Graph request completes.
        /// </summary>
        private string GetGroupIdByName(GraphServiceClient graphClient, string groupName)
        {
            _cm.logger.Log("DEBUG", "Start GetGroupIdByName");

            try
            {

                var result = graphClient.Groups
                    .GetAsync(config =>
                    {
                        // Single quotes are doubled to fit inside the OData string literal, so
                        // O'Neil becomes 'O''Neil'. Only the id is selected, since nothing else is
                        // used.
                        config.QueryParameters.Filter = $"displayName eq '{groupName?.Replace("'", "''")}'";
                        config.QueryParameters.Select = new[] { "id" };
                    }).GetAwaiter().GetResult();

                return result?.Value?.FirstOrDefault()?.Id;
            }
            catch (Exception ex)
            {
                _cm.logger.Log("ERROR", " Exception to get EntraId group '" + groupName + "' -  " + ex.Message);
                return null;
            }

        }
        /// <summary>
        /// Collects the group's members that are User objects and drops other directory object
        /// kinds. The first page is requested with up to 999 items, and PageIterator then follows
        /// the next links until all pages are read.
        /// </summary>
        private List<User> GetUsersByGroupId(GraphServiceClient graphClient, string groupId)
        {
            _cm.logger.Log("DEBUG", "Start GetUsersByGroupId");

            var usuarios = new List<User>();

            try
            {
                // 1. Fazer a chamada inicial
                var page = graphClient.Groups[groupId]
                    .Members
                    .GetAsync(config =>
                    {
                        // Only these four configured properties are requested. Any other User
                        // property, including UserPrincipalName if none of these names selects it,
                        // comes back null, and GetUserPropertyValue then returns an empty string
                        // for it.
                        config.QueryParameters.Select = new[] { _cm.USER_FIRST_NAME, _cm.USER_SUR_NAME, _cm.USER_LOGIN, _cm.USER_DEPARTMENT };
                        config.QueryParameters.Top = 999; // Aumentar o número de itens por página
                    }).GetAwaiter().GetResult();

                // 2. Processar a primeira página
                if (page?.Value != null)
                {
                    // Usar o PageIterator para paginar os resultados
                    Microsoft.Graph.PageIterator<DirectoryObject, DirectoryObjectCollectionResponse>
                        .CreatePageIterator(graphClient, page, member =>
                        {
                            // Returning true keeps the iterator going. Returning false would stop
                            // paging early.
                            if (member is User user)
                            {
                                usuarios.Add(user);
                            }
                            return true;  // Continuar iterando
                        }).IterateAsync().GetAwaiter().GetResult();
                }

                return usuarios;
            }
            catch (Exception ex)
            {
                _cm.logger.Log("ERROR", $"Exception to get user by group '{groupId}' - {ex.Message}");
                // On failure, the users gathered so far are returned, so a partial list can reach
                // the caller with only the log showing it.
                return usuarios;
            }
        }

    }
}
