/*
 * Groups incoming entries by fingerprint similarity and reports an entry once three mutually
 * similar fingerprints appear. An entry close to StandardFingerprint is marked and returned at
 * once without being stored. Every other entry is appended to an internal list, and earlier
 * entries record the indices of later ones that resemble them, so CheckAndAccumulate must see
 * entries one at a time in arrival order.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System.Collections.Generic;
    using Entries;
    using Fingerprints;

    public class FingerprintsAccumulator
    {
        private IFingerprintsComparer _fingerprintComparer;
        private float _differenceThreshold;
        private List<EntryInfo> _entryInfos;

        public FingerprintsAccumulator(IFingerprintsComparer fingerprintComparer, float differenceThreshold)
        {
            _fingerprintComparer = fingerprintComparer;
            _differenceThreshold = differenceThreshold;
            _entryInfos = new List<EntryInfo>();
        }

        public object StandardFingerprint { get; set; }

        public IEntry CheckAndAccumulate(IEntry entry, object fingerprint)
        {
            // Compare yields a difference, so a lower value means closer.
            if (StandardFingerprint != null && _fingerprintComparer.Compare(fingerprint, StandardFingerprint) < _differenceThreshold)
            {
                entry.ContentSelectorInfo = ContentSelectorInfo.YoutubetWithStandard;
                return entry;
            }

            var entryInfoIndex = _entryInfos.Count;
            var newEntryInfo = new EntryInfo { Entry = entry, Fingerprint = fingerprint, SimilarEntryIndices = new List<int>() };
            for (var i = 0; i < _entryInfos.Count; i++)
            {
                var entryInfo = _entryInfos[i];
                if (_fingerprintComparer.Compare(newEntryInfo.Fingerprint, entryInfo.Fingerprint) < _differenceThreshold)
                {
                    // This is the trio check. For example, with a threshold of 0.2 and A, B, C all
                    // 0.1 apart: B is recorded in A's list, then C matches both A and B, so A is
                    // marked Youtube3x3 and returned.
                    for (var j = 0; j < entryInfo.SimilarEntryIndices.Count; j++)
                    {
                        if (_fingerprintComparer.Compare(newEntryInfo.Fingerprint, _entryInfos[entryInfo.SimilarEntryIndices[j]].Fingerprint) < _differenceThreshold)
                        {
                            entryInfo.Entry.ContentSelectorInfo = ContentSelectorInfo.Youtube3x3;
                            _entryInfos.Add(newEntryInfo);
                            return entryInfo.Entry;
                        }
                    }

                    // Only earlier entries track later neighbours; the new entry's own list starts
                    // empty.
                    entryInfo.SimilarEntryIndices.Add(entryInfoIndex);
                }
            }

            _entryInfos.Add(newEntryInfo);
            return null;
        }

        private class EntryInfo
        {
            public IEntry Entry;
            public object Fingerprint;
            public List<int> SimilarEntryIndices;
        }
    }
}
