using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private ActiveDocumentCache _cachedDocumentInfo;
        public int _retryCount = 0;

        /// <summary>
        /// Caches the recent find result "long poll" style with lots of details as to make sure the result is relevant.
        /// </summary>
        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _cachedDocumentInfo = new ActiveDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.FixedLength);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cachedDocumentInfo is not null)
            {
                bool isMatching = _cachedDocumentInfo.MatchesApplication(applicationInfo);
                if (isMatching)
                {
                    return _cachedDocumentInfo.Document;
                }
                _cachedDocumentInfo = null;
                _retryCount = 0;
            }
            return null;
        }


        /// <summary>
        /// Determine if the retried number of times has been exceeded or increment it for next time it is evaluated.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                // Try again next time, we don't want a cached result afterall (i.e: file name typed might resolve new file eventually.)
                _cachedDocumentInfo = null;
                _retryCount++;
            }
            return _retryCount > DataTables.GetInt32(7);
        }

        internal class ActiveDocumentCache : DocumentCache
        {
            private IntPtr handle;
            public IntPtr CachedWindowHandle { get => handle; set => handle = value; }

            public ActiveDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption documentCacheOption) : base(applicationInfo, documentInfo, documentCacheOption)
            {
                this.handle = applicationInfo.WindowHandle;
            }

            public bool MatchesApplication(ApplicationInfo applicationInfo)
            {
                var isSameApp = base.IsUpToDate();
                if (isSameApp is false)
                    return false;

                return applicationInfo.WindowHandle.Equals(handle) && base.IsMatch(applicationInfo);
            }
        }
    }
}
