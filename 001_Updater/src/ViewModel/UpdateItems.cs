/*
 * Builds a fixed sample list of five update items, one in each display state, so views can be
 * previewed without a server. Object initializers run the UpdateItem flag setters in the order
 * written, so the resulting Status codes are 0, 1, 1, 3 and 4. The third item sets IsDownloading
 * to false and then IsDownloadComplete to true, which sets Status to 2. The second item also
 * carries 66 percent download progress.
 */
using System;
using System.Collections.Generic;
using Updater.Webupdate;

namespace Updater.ViewModel
{
    /// <summary>
    /// Deriving from List allows collection-initializer syntax for the sample entries.
    /// </summary>
    public class UpdateItems : List<UpdateItem>
    {
        /// <summary>
        /// Each read builds a fresh list with newly generated Ids, so two reads never share items
        /// or Ids.
        /// </summary>
        public static UpdateItems DemoData
        {
            get
            {
                return new UpdateItems
                {
                    new UpdateItem
                    {
                        // All samples share the same version range and module, and their
                        // valid-from date lies in the past.
                        Update = new Update
                        {
                            Beschreibung = "Beschreibung des Updates\r\nlorem ipsum\r\ndolor sit amet",
                            MinVersion = "1.0.0.0",
                            MaxVersion = "1.1.0.0",
                            ModulName = "KTSTAMM",
                            Id = Guid.NewGuid(),
                            GueltigAb = new DateTime(2020, 1, 1)
                        }
                    },
                    new UpdateItem
                    {
                        Update = new Update
                        {
                            Beschreibung = "Beschreibung des Updates\r\nlorem ipsum\r\ndolor sit amet",
                            MinVersion = "1.0.0.0",
                            MaxVersion = "1.1.0.0",
                            ModulName = "KTSTAMM",
                            Id = Guid.NewGuid(),
                            GueltigAb = new DateTime(2020, 1, 1)
                        },
                        IsDownloading = true,
                        DownloadProgress = 66
                    },
                    new UpdateItem
                    {
                        Update = new Update
                        {
                            Beschreibung = "Beschreibung des Updates",
                            MinVersion = "1.0.0.0",
                            MaxVersion = "1.1.0.0",
                            ModulName = "KTSTAMM",
                            Id = Guid.NewGuid(),
                            GueltigAb = new DateTime(2020, 1, 1)
                        },
                        IsDownloading = false,
                        IsDownloadComplete = true
                    },
                    new UpdateItem
                    {
                        Update = new Update
                        {
                            Beschreibung = "Beschreibung des Updates",
                            MinVersion = "1.0.0.0",
                            MaxVersion = "1.1.0.0",
                            ModulName = "KTSTAMM",
                            Id = Guid.NewGuid(),
                            GueltigAb = new DateTime(2020, 1, 1)
                        },
                        IsInstalling = true
                    },
                    new UpdateItem
                    {
                        Update = new Update
                        {
                            Beschreibung = "Beschreibung des Updates",
                            MinVersion = "1.0.0.0",
                            MaxVersion = "1.1.0.0",
                            ModulName = "KTSTAMM",
                            Id = Guid.NewGuid(),
                            GueltigAb = new DateTime(2020, 1, 1)
                        },
                        IsInstalled = true
                    },
                };
            }
        }
    }
}
