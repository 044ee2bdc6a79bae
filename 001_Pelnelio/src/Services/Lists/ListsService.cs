/*
 * Loads lookup lists from the server and keeps each in memory on this instance. These are
 * languages, countries, regions per country, specialties, cities, currencies per country and time
 * zones. A list is cached only when its call returns no exception, so a failed call is retried on
 * the next request. Language-dependent lists add the signed-in user's Idioma to the URL.
 * ClearDataOfLanguagesCache drops exactly those caches and reloads them, while cities, currencies
 * and time zones keep their cached values.
 */
using Pelnelio.API;
using Pelnelio.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelnelio.Services.Lists
{
    public class ListsService : ServiceBase<ListsService>
    {
        private static readonly string ListsController = "Listas/ListasController.php?ActionName=";
        private static readonly string GetCountriesUrl = ListsController + "countries";
        private static readonly string GetLanguagesUrl = ListsController + "languages";
        private static readonly string GetCountryRegionsUrl = ListsController + "countryRegions&countryId={0}";
        private static readonly string GetSpecialtiesUrl = ListsController + "specialties";
        private static readonly string GetCitiesUrl = ListsController + "cities";
        private static readonly string GetCountryCurrenciesUrl = ListsController + "countryCurrencies&countryId={0}";
        private static readonly string GetTimeZonesUrl = ListsController + "timezones";

        /// <summary>
        /// Null means not loaded; a successful call whose Result is null also leaves it null, so
        /// the next call fetches again.
        /// </summary>
        private IEnumerable<SimpleItemModel> _languagesCache = null;
        private IEnumerable<CountrySimpleItemModel> _countriesCache = null;
        /// <summary>
        /// Keyed by country id, one region list per country, emptied by ClearDataOfLanguagesCache.
        /// </summary>
        private Dictionary<int, IEnumerable<SimpleItemModel>> _countriesRegionsCache = new Dictionary<int, IEnumerable<SimpleItemModel>>();
        private IEnumerable<SimpleItemModelString> _specialties = null;
        private IEnumerable<SimpleItemModelString> _cities = null;
        /// <summary>
        /// Keyed by country id like the regions cache, but nothing in this class ever clears it.
        /// </summary>
        private readonly Dictionary<int, IEnumerable<SimpleItemModel>> _countriesCurrenciesCache = new Dictionary<int, IEnumerable<SimpleItemModel>>();
        private IEnumerable<TimeZoneItem> _timeZones = null;

        public async Task<MethodResult<IEnumerable<SimpleItemModel>>> GetLanguagesAsync()
        {
            if (_languagesCache == null)
            {
                // The whole ?. chain turns null with no signed-in user, and concatenating null
                // adds nothing, so the URL then ends in "&Idioma=".
                string getLanguagesUrl = GetLanguagesUrl + "&Idioma=" + App.AuthenticatedUser?.User.Idioma.ToString();
                MethodResult<IEnumerable<SimpleItemModel>> getLanguagesResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModel>>(getLanguagesUrl, false);
                if (getLanguagesResult.Exception == null)
                {
                    _languagesCache = getLanguagesResult.Result;
                }
                // The fetched result is returned as is, so a caller sees the exception on failure.
                return getLanguagesResult;
            }
            else
            {
                // A cache hit builds a fresh MethodResult with no Exception set.
                return new MethodResult<IEnumerable<SimpleItemModel>>
                {
                    Result = _languagesCache
                };
            }
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await, and the caller cannot
        /// wait for the reloads to finish.
        /// </summary>
        public async void ClearDataOfLanguagesCache()
        {
            _languagesCache = null;
            _countriesCache = null;
            _specialties = null;
            _countriesRegionsCache.Clear();

            await GetSpecialtiesAsync();
            await GetCountriesAsync();
            // Only the signed-in user's country regions are reloaded; AuthenticatedUser is
            // dereferenced without ?. here, so a user must be signed in.
            await GetCountryRegionsAsync(App.AuthenticatedUser.User.Fk_Id_Pais);
        }

        public async Task<MethodResult<IEnumerable<CountrySimpleItemModel>>> GetCountriesAsync()
        {
            if (_countriesCache == null)
            {
                string getCountriesUrl = GetCountriesUrl + "&Idioma=" + App.AuthenticatedUser?.User.Idioma.ToString();
                MethodResult<IEnumerable<CountrySimpleItemModel>> getCountriesResult = await ApiClient.Instance.GetAsync<IEnumerable<CountrySimpleItemModel>>(getCountriesUrl, false);
                if (getCountriesResult.Exception == null)
                {
                    _countriesCache = getCountriesResult.Result;
                }
                return getCountriesResult;
            }
            else
            {
                return new MethodResult<IEnumerable<CountrySimpleItemModel>>
                {
                    Result = _countriesCache
                };
            }
        }

        public async Task<MethodResult<IEnumerable<SimpleItemModel>>> GetCountryRegionsAsync(int countryId)
        {
            if (!_countriesRegionsCache.ContainsKey(countryId))
            {
                // Idioma is appended after the {0} placeholder and the country id is filled in on
                // the next line; for country 5 the URL becomes
                // "countryRegions&countryId=5&Idioma=" followed by the language value.
                string getCountryRegionsUrl = GetCountryRegionsUrl + "&Idioma=" + App.AuthenticatedUser?.User.Idioma.ToString();
                MethodResult<IEnumerable<SimpleItemModel>> getCountryRegionsResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModel>>(string.Format(getCountryRegionsUrl, countryId), false);
                // The second ContainsKey check covers another call for the same country storing a
                // list during the await; without it Add would throw on the duplicate key, and with
                // it the first stored list is kept.
                if (getCountryRegionsResult.Exception == null && !_countriesRegionsCache.ContainsKey(countryId))
                {
                    _countriesRegionsCache.Add(countryId, getCountryRegionsResult.Result);
                }
                return getCountryRegionsResult;
            }
            else
            {
                return new MethodResult<IEnumerable<SimpleItemModel>>
                {
                    Result = _countriesRegionsCache[countryId]
                };
            }
        }

        public async Task<MethodResult<IEnumerable<SimpleItemModelString>>> GetSpecialtiesAsync()
        {
            if (_specialties == null)
            {
                string getSpecialtiesUrl = GetSpecialtiesUrl + "&Idioma=" + App.AuthenticatedUser?.User.Idioma.ToString();
                MethodResult<IEnumerable<SimpleItemModelString>> getSpecialtiesResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModelString>>(getSpecialtiesUrl, false);
                if (getSpecialtiesResult.Exception == null)
                {
                    _specialties = getSpecialtiesResult.Result;
                }
                return getSpecialtiesResult;
            }
            else
            {
                return new MethodResult<IEnumerable<SimpleItemModelString>>
                {
                    Result = _specialties
                };
            }
        }

        public async Task<MethodResult<IEnumerable<SimpleItemModelString>>> GetCitiesAsync()
        {
            if (_cities == null)
            {
                // Cities carry no Idioma parameter, so they are fetched the same way whatever the
                // user's language.
                MethodResult<IEnumerable<SimpleItemModelString>> getCitiesResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModelString>>(GetCitiesUrl, false);
                if (getCitiesResult.Exception == null)
                {
                    _cities = getCitiesResult.Result;
                }
                return getCitiesResult;
            }
            else
            {
                return new MethodResult<IEnumerable<SimpleItemModelString>>
                {
                    Result = _cities
                };
            }
        }

        public async Task<MethodResult<IEnumerable<SimpleItemModel>>> GetCurrenciesAsync(int countryId)
        {
            if (!_countriesCurrenciesCache.ContainsKey(countryId))
            {
                MethodResult<IEnumerable<SimpleItemModel>> getCountryCurrenciesResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModel>>(string.Format(GetCountryCurrenciesUrl, countryId), false);
                // Re-checked after the await for the same reason as the regions cache, since
                // Dictionary.Add throws on a duplicate key.
                if (getCountryCurrenciesResult.Exception == null && !_countriesCurrenciesCache.ContainsKey(countryId))
                {
                    _countriesCurrenciesCache.Add(countryId, getCountryCurrenciesResult.Result);
                }
                return getCountryCurrenciesResult;
            }
            else
            {
                return new MethodResult<IEnumerable<SimpleItemModel>>
                {
                    Result = _countriesCurrenciesCache[countryId]
                };
            }
        }

        public async Task<MethodResult<IEnumerable<TimeZoneItem>>> GetTimeZonesAsync()
        {
            if (_timeZones == null)
            {
                // The server returns key/value pairs, and each becomes a TimeZoneItem built from
                // Key and Value.
                MethodResult<IEnumerable<SimpleItemModel>> getTimeZones = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModel>>(GetTimeZonesUrl, false);
                if (getTimeZones.Exception == null)
                {
                    // A null Result becomes an empty list, so unlike the other lists a successful
                    // call always caches a non-null value and is not repeated. Sorting by
                    // UtcOffset orders offsets -05:00, +01:00 and 00:00 as -05:00, 00:00, +01:00,
                    // and ToList stores the sorted items rather than a deferred query.
                    _timeZones = (getTimeZones.Result ?? Enumerable.Empty<SimpleItemModel>()).Select(x => new TimeZoneItem(x.Key, x.Value)).OrderBy(x => x.UtcOffset.TotalMilliseconds).ToList();
                }
                else
                    return new MethodResult<IEnumerable<TimeZoneItem>>(Enumerable.Empty<TimeZoneItem>()) { Exception = getTimeZones.Exception };
            }

            // Reached both on a cache hit and after a successful fetch; on failure the method has
            // already returned an empty sequence with the exception, and the cache stays null.
            return new MethodResult<IEnumerable<TimeZoneItem>>(_timeZones);
        }
    }
}
