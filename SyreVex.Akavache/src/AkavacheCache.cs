/*
 * Fetches JSON from URLs and stores the results in Akavache's per-user blob cache, with the URL
 * doubling as the cache key, and keeps per-key request counts for an hourly rate limit. When Cache
 * is true, reads go through GetOrFetchObject with an expiry in seconds. Otherwise canRequest
 * chooses between downloading and storing a fresh copy, or reading only the stored copy. The fetch
 * methods return default or null on failure instead of throwing. Rate-limit records share the same
 * store and the same invalidation methods.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using System.Reactive.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using SyreVex.Models;
using System.Reactive;
using System.Security.Cryptography;
using Akavache;

namespace SyreVex
{
	public class AkavacheCache : ICachingProvider
	{
		Akavache.IBlobCache _cache;
		const int _hour = 3600;

		public virtual bool Cache { get; set; }

		public AkavacheCache(string appName)
		{
			// The application name is set before UserAccount is read because Akavache uses it to
			// locate the store.
			Akavache.BlobCache.ApplicationName = appName;
			_cache = Akavache.BlobCache.UserAccount;
		}

		/// <summary>
		/// key serves as both the request URL and the cache key, and expiry is in seconds from now.
		/// </summary>
		public virtual async Task<T> FetchFromCacheAsync<T>(string key, HttpClient http, bool canRequest, int expiry)
		{
			try
			{
				if (Cache)
				{
					// Akavache returns an unexpired stored object or runs the download and stores
					// what it returns.
					return await _cache.GetOrFetchObject(key, async () =>
					{
						return await GetFromServer<T>(key, http);
					}, DateTimeOffset.Now.AddSeconds(expiry)).ToTask<T>();
				} else
				{
					T result = default(T);
					if (canRequest)
					{
						result = await GetFromServer<T>(key, http);
						// A failed download stores nothing, so a stored copy is kept for later reads.
						if (result != null)
							await _cache.InsertObject(key, result, DateTimeOffset.Now.AddSeconds(expiry)).ToTask();
					}
					else 
					{
						try
						{
							// A missing key throws KeyNotFoundException, which is caught, so
							// result stays default(T).
							result = await _cache.GetObject<T>(key).ToTask();
						}
						catch (KeyNotFoundException)
						{
						}
					}
					return result;
				}
			}
			catch
			{
				return default(T);
			}
		}

		/// <summary>
		/// A non-success status or any exception gives default(T); otherwise the body is
		/// deserialized as JSON into T.
		/// </summary>
		async Task<T> GetFromServer<T>(string url, HttpClient http)
		{
			try
			{
				var response = await http.GetAsync(url);
				if (response.IsSuccessStatusCode)
				{
					return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
				}
				else {
					return default(T);
				}

			}
			catch
			{
				return default(T);
			}

		}

		/// <summary>
		/// Works like FetchFromCacheAsync but expects a JSON array, and logs the exception before
		/// returning null.
		/// </summary>
		public virtual async Task<IList<T>> FetchLatestFromCacheAsync<T>(string key, HttpClient http, bool canRequest, int expiry)
		{
			System.Console.WriteLine(key);
			try
			{
				if (Cache)
				{
					return await _cache.GetOrFetchObject(key, async () =>
					{
						return await GetLatestFromServer<T>(key, http);
					}, DateTimeOffset.Now.AddSeconds(expiry)).ToTask<List<T>>();
				}
				else
				{
					List<T> result = null;
					if (canRequest)
					{
						result = await GetLatestFromServer<T>(key, http);
						// A null list from a failed download is not stored, so later reads without a
						// request get the stored copy.
						if (result != null)
							await _cache.InsertObject(key, result, DateTimeOffset.Now.AddSeconds(expiry)).ToTask();
					}
					else
					{
						try
						{
							result = await _cache.GetObject<List<T>>(key).ToTask();
						}
						catch (KeyNotFoundException)
						{
						}
					}
					return result;
				}

			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: {0}", ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Only HttpRequestException is caught here, so a JSON parse error reaches the caller's
		/// catch.
		/// </summary>
		async Task<List<T>> GetLatestFromServer<T>(string url, HttpClient http)
		{
			try
			{
				var response = await http.GetAsync(url);
				if (response.IsSuccessStatusCode)
				{
					return JsonConvert.DeserializeObject<List<T>>(await response.Content.ReadAsStringAsync());
				}
				else {
					return null;
				}
			}
			catch (HttpRequestException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns true without counting when Cache is on or limit is -1. Example: limit 5 and a
		/// stored record with 2 requests and 1000 s, written 600 s ago, becomes 3 requests and 1600
		/// s, is stored for 2000 s, and the method returns true.
		/// </summary>
		public virtual async Task<bool> CheckRateLimit(string key, int limit)
		{
			if (Cache || limit == -1) { return true; }

			int time = _hour;

			var retrieved = await GetAttemptsAsync(key, limit);
			if(retrieved.RequestsMade <= limit)
			{
				TimeSpan elapsed = await GetTimeElapsedAsync(key);
				RateLimit rateLimit = new RateLimit
				{
					timeElapsed = retrieved.timeElapsed + elapsed.TotalSeconds,
					RequestsMade = retrieved.RequestsMade + 1,
					MaximumRequestLimit = limit
				};

				// Once 3600 s or more have accumulated, time stays at a full hour.
				if (rateLimit.timeElapsed < _hour) { time = _hour - (int)rateLimit.timeElapsed; }

				UpdateRateLimit(key, rateLimit, time);

				// The count is raised before the comparison, so a record read at exactly limit is
				// stored as limit+1 and the call returns false.
				return rateLimit.RequestsMade <= limit;
			}
			// Over the limit, the count stays stored until its window ends, and stored responses
			// are kept for the reads that may not request.
			return false;
		}

		/// <summary>
		/// Time since the record was written, taken from Akavache's creation timestamp.
		/// </summary>
		async Task<TimeSpan> GetTimeElapsedAsync(string key)
		{
			var timeFetched = await _cache.GetObjectCreatedAt<RateLimit>(key).ToTask();
			return (DateTime.Now - (DateTimeOffset)timeFetched);
		}

		void UpdateRateLimit(string key, RateLimit rateLimit, int time)
		{
			// Removing first gives the new record a fresh creation time, so the next elapsed
			// reading starts from now.
			Invalidate(key);
			Insert(key, rateLimit, time);
		}

		#region Rate Limiting

		public async Task<RateLimit> GetAttemptsAsync(string key, int limit)
		{
			// A missing key yields and stores a new record with zero requests and zero seconds.
			return await _cache.GetOrFetchObject(key, () => Task.FromResult(new RateLimit { MaximumRequestLimit = limit })).ToTask();

		}

		/// <summary>
		/// dateTimeOffset is a number of seconds added to now to set the expiry.
		/// </summary>
		public virtual bool Insert(string key, RateLimit attempts, int dateTimeOffset)
		{
			try
			{
				_cache.InsertObject(key, attempts, DateTimeOffset.Now.AddSeconds(dateTimeOffset));
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion

		#region Invalidating Cache Keys and Items
		/// <summary>
		/// Returns false only when the cache call throws.
		/// </summary>
		public virtual bool Invalidate(string key)
		{
			try
			{
				_cache.Invalidate(key);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public virtual bool Invalidate(IEnumerable<string> keys)
		{
			try
			{
				_cache.Invalidate(keys);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public virtual bool InvalidateObject<T>(string key)
		{
			try
			{
				_cache.InvalidateObject<T>(key);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public virtual bool InvalidateObjects<T>(IEnumerable<string> keys)
		{
			try
			{
				_cache.InvalidateObjects<T>(keys);
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion

		#region Invalidating Entire Cache
		/// <summary>
		/// Also removes the rate-limit records.
		/// </summary>
		public virtual bool InvalidateAll()
		{
			try
			{
				_cache.InvalidateAll();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public virtual bool InvalidateAllObjects<T>()
		{
			try
			{
				_cache.InvalidateAllObjects<T>();
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
	}
}
