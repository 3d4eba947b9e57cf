/*
 * Picks a random champion and a weighted random lane for a window to display. On first use it
 * fetches the newest version string from the Data Dragon service, then that version's champion
 * list, which is deserialized through ChampionWrapper into Champion objects. Each pick chooses a
 * champion uniformly, starts downloading its portrait into ImageBitmap without waiting for it, and
 * draws a lane from the five weight properties. The image URL depends on LeagueClientVersion being
 * loaded first, and ClientState.CanRandomize is cleared while a pick runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;


namespace LOLRLCG.ViewModels
{
    /// <summary>
    /// Top-level shape of the champion JSON; only the values of Data become the champion list, and
    /// its keys are discarded.
    /// </summary>
    public class ChampionWrapper
    {
        public Dictionary<string, Champion> Data { get; set; }
    }

    /// <summary>
    /// Full holds the image file name that is appended to the version's img/champion path to form
    /// the portrait URL.
    /// </summary>
    public class ImageInfo
    {
        public string Full { get; set; }
    }

    /// <summary>
    /// With no parameterless constructor, the JSON deserializer builds each champion through the
    /// constructor below; Name and ImageBitmap raise change notifications so the view refreshes
    /// when a portrait arrives.
    /// </summary>
    public class Champion : ObservableObject
    {
        public string Id { get; init; }
        public string Title { get; init; }
        public List<string> Tags { get; init; }
        public string Uri { get; init; }

        public ImageInfo Image { get; set; } // Loaded after lol version is obtained

        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Null until LoadAndSetChampionImageAsync completes, and stays null if the download or
        /// decode fails.
        /// </summary>
        private Avalonia.Media.Imaging.Bitmap? _imageBitmap;
        public Avalonia.Media.Imaging.Bitmap? ImageBitmap
        {
            get => _imageBitmap;
            set => SetProperty(ref _imageBitmap, value);
        }

        // Constructor
        public Champion(string id, string name, string title, List<string> tags, ImageInfo image, string? uri = null)
        {
            Id = id;
            Name = name;
            Title = title;
            Tags = tags;
            Image = image;
        }

    }

    public class ClientState : ObservableObject
    {
        private bool _canRandomize;
        public bool CanRandomize
        {
            get => _canRandomize;
            set => SetProperty(ref _canRandomize, value);
        }
    }

    public class MainWindowViewModel : ViewModelBase
    {
        private List<Champion>?  _championList;
        public List<Champion>?  ChampionList
        {
            get => _championList;
            set => SetProperty(ref _championList, value);
        }

        private Champion? _selectedChampion;
        public Champion? SelectedChampion
        {
            get => _selectedChampion;
            set => SetProperty(ref _selectedChampion, value);
        }

        private string? _lane;
        public string? Lane
        {
            get => _lane;
            set => SetProperty(ref _lane, value);
        }

        private Avalonia.Media.Imaging.Bitmap _laneImage;
        public Avalonia.Media.Imaging.Bitmap LaneImage
        {
            get => _laneImage;
            set => SetProperty(ref _laneImage, value);
        }

        private string? _leagueClientVersion;
        public string? LeagueClientVersion
        {
            get => _leagueClientVersion;
            set => SetProperty(ref _leagueClientVersion, value);
        }

        public ClientState ClientState { get; } = new ClientState(); // Button is disabled while a pick runs

        public RelayCommand getRandomChampionLaneComboCommand { get; private set; }
        private HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Base address of every request; the DDRAGON_URL environment variable, read once per view
        /// model, overrides the default host.
        /// </summary>
        private string dataDragonUrl = Environment.GetEnvironmentVariable("DDRAGON_URL") ?? "https://ddragon.leagueoflegends.com";

        // Lane selection
        private List<string>? Lanes = new List<string>
        {
            "Top",
            "Mid",
            "Bot",
            "Sup",
            "Jgl"
        };

        /// <summary>
        /// The five lane values are relative weights, not true percentages, so they need not add up
        /// to 100; with all at the default 100, each lane has a one-in-five chance.
        /// </summary>
        private int _topPercentage = 100;
        public int TopPercentage
        {
            get => _topPercentage;
            set => SetProperty(ref _topPercentage, value);
        }

        private int _midPercentage = 100;
        public int MidPercentage
        {
            get => _midPercentage;
            set => SetProperty(ref _midPercentage, value);
        }

        private int _jglPercentage = 100;
        public int JglPercentage
        {
            get => _jglPercentage;
            set => SetProperty(ref _jglPercentage, value);
        }

        private int _botPercentage = 100;
        public int BotPercentage
        {
            get => _botPercentage;
            set => SetProperty(ref _botPercentage, value);
        }


        private int _supPercentage = 100;
        public int SupPercentage
        {
            get => _supPercentage;
            set => SetProperty(ref _supPercentage, value);
        }

        // Method to load and set champion image
        private async void LoadAndSetChampionImageAsync()
        {
            if (SelectedChampion != null) // Ensure there's a selected champion
            {
                // Captured before the await; LoadChampionImageAsync builds its URL from
                // SelectedChampion before its own first await, so the bitmap lands on this
                // champion even if another pick replaces SelectedChampion meanwhile.
                var champion = SelectedChampion;
                var image = await LoadChampionImageAsync(); // Load the image
                champion.ImageBitmap = image;
            }
        }

        // Method to asynchronously load an image from a URI
        private async Task<Bitmap?> LoadChampionImageAsync()
        {
            // Needs SelectedChampion, its Image and LeagueClientVersion to be set; the version
            // segment picks the asset set matching the loaded data.
            var uri = dataDragonUrl + "/cdn/" + LeagueClientVersion + "/img/champion/" + SelectedChampion.Image.Full;
            try
            {
                var data = await httpClient.GetByteArrayAsync(uri);
                // The stream is disposed only when the method returns, which is after the Task.Run
                // decode has completed.
                using var ms = new MemoryStream(data);

                // Load and ensure the bitmap is fully decoded off the UI thread
                return await Task.Run(() => new Bitmap(ms));
            }
            catch
            {
                // Any network or decoding failure yields null, so the champion simply shows no
                // image.
                return null;
            }
        }


        // Method to asynchronously get the data of the league of legends client version
        private async Task<string?> getClientVersion()
        {
            string url = dataDragonUrl + "/api/versions.json";

            try
            {
                string jsonString = await httpClient.GetStringAsync(url);
                List<string> versions = System.Text.Json.JsonSerializer.Deserialize<List<string>>(jsonString);

                // A null list gives the "Unavailable" sentinel here, and an empty one makes the
                // indexer throw, which the catch below turns into the same sentinel that
                // getChampions checks for.
                return versions?[0] ?? "Unavailable"; // Return latest version
            }
            catch
            {
                return "Unavailable";
            }
        }

        private async Task getChampions()
        {
            LeagueClientVersion = await getClientVersion(); // Await the version first

            // Without a real version no data URL can be formed, so _championList is left as it
            // was, which is null on the first run.
            if (LeagueClientVersion == "Unavailable")
                return;

            try
            {
                // Requests the German-locale data file for that version.
                var url = $"{dataDragonUrl}/cdn/{LeagueClientVersion}/data/de_DE/champion.json";
                var json = await httpClient.GetStringAsync(url); // Wait for JSON string

                // Case-insensitive matching lets JSON names that differ only in case from Data,
                // Id, Image, Full and the other properties bind.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    IgnoreReadOnlyProperties = true,
                    AllowTrailingCommas = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                };

                var jsonWrapper = JsonSerializer.Deserialize<ChampionWrapper>(json, options);
                // A missing or null Data yields an empty list rather than null, so later picks
                // will not run InitAsync again.
                _championList = jsonWrapper?.Data?.Values.ToList() ?? new List<Champion>();
            }
            catch (Exception ex)
            {
                // On failure _championList keeps its previous value; if that is null, the next
                // pick tries to load again.
                Console.WriteLine("Failed to load Champions: " + ex.Message);
            }
        }

        public async Task InitAsync()
        {
            await getClientVersion();
            await getChampions();
        }

        // Method to get a random lane
        private void getRandomLane()
        {
            var percentages = new Dictionary<string, int>
            {
                { "Top", TopPercentage },
                { "Mid", MidPercentage },
                { "Jgl", JglPercentage },
                { "Bot", BotPercentage },
                { "Sup", SupPercentage }
            };

            int total = percentages.Values.Sum();

            // A non-positive sum, for example all weights at zero, falls back to a uniform pick
            // from Lanes.
            if (total <= 0)
            {
                Lane = Lanes[Random.Shared.Next(Lanes.Count)];
                return;
            }

            // rand lies in [0, total). Example: with Top 100, Mid 100, Jgl 0, Bot 50 and Sup 50
            // visited in that order, total is 300 and the running bounds are 100, 200, 200, 250,
            // 300, so rand 220 fails the first three tests and selects Bot. A zero weight adds
            // nothing to the bound, so its lane is never chosen.
            int rand = Random.Shared.Next(total);
            int cumulative = 0;

            foreach (var kvp in percentages)
            {
                cumulative += kvp.Value;
                if (rand < cumulative)
                {
                    Lane = kvp.Key;
                    return;
                }
            }

            // Fallback (should never happen, but safe)
            Lane = percentages.Keys.Last();
        }

        private async void getRandomChampionLaneComboCommandExecute()
        {
            // Cleared first so the bound button cannot start a second pick while this one awaits
            // loading.
            ClientState.CanRandomize = false;

            if (_championList == null)
            {
                await InitAsync();
            }

            // If loading failed, the list is still null and no champion is chosen, but a lane is
            // still drawn below.
            var selectedChampion = _championList?[Random.Shared.Next(_championList.Count)];
            if (selectedChampion != null)
            {
                SelectedChampion = selectedChampion;
                // Not awaited: the lane is drawn and the button re-enabled while the portrait may
                // still be downloading.
                LoadAndSetChampionImageAsync();
            }
            
            getRandomLane();
            ClientState.CanRandomize = true;
        }

        public MainWindowViewModel()
        {
            // Because this is not awaited, _championList may still be null when the first pick
            // runs below; that pick then awaits its own InitAsync before choosing.
            InitAsync(); // call async init without waiting

            getRandomChampionLaneComboCommand = new RelayCommand(getRandomChampionLaneComboCommandExecute);
            // Shows a champion and lane as soon as the view model is created, without a button
            // press.
            getRandomChampionLaneComboCommandExecute();
        }
    }
}
