/*
 * Holds a fixed catalogue of AI photo-booth prompt presets and turns chosen texts into one
 * image-editing prompt. There are two independent families. Portrait styles describe the costume
 * and scene. Art styles describe only a rendering medium. Each family has its own ordered list of
 * category names and its own ordered preset array, linked only by exact string equality on the
 * category. A category from either list selects presets through the matching ForCategory lookup.
 * Preset texts or free text then become a prompt through BuildPrompt or BuildCustomPortraitPrompt.
 * Both builders share one art-style sentence, and both add wording asking the model to keep the
 * person's face, identity and pose. All fields are constants or static readonly, set once when the
 * type initializes.
 */
using System.Collections.Generic;
using System.Linq;

namespace PhotoBoothClient.Services
{
    /// <summary>
    /// The class is static, and all its fields are constants or readonly. The category names are
    /// compile-time constants. The category lists and preset arrays are built once by the type
    /// initializer, so every caller in the process reads the same catalogue.
    /// </summary>
    public static class AiPortraitPresets
    {
        /// <summary>
        /// These are portrait-style category names. PortraitStylesForCategory compares them with
        /// string ==, which is ordinal and case-sensitive, so callers must pass the exact spelling.
        /// For example, "superheroes" or "Super Heroes" matches nothing and yields an empty
        /// sequence.
        /// </summary>
        public const string CategorySuperheroes = "Superheroes";
        public const string CategoryCelebrities = "Celebrities";
        public const string CategoryFantasy = "Fantasy";
        public const string CategorySports = "Sports";
        /// <summary>
        /// Travel and Vacation are separate keys. Each preset names exactly one category constant
        /// in its constructor call, so a scene filed under one never appears when listing the
        /// other.
        /// </summary>
        public const string CategoryTravel = "Travel";
        /// <summary>
        /// The ampersand is part of the key. "Movies and TV" does not equal this value and would
        /// find no presets.
        /// </summary>
        public const string CategoryMoviesAndTv = "Movies & TV";
        public const string CategoryAdventure = "Adventure";
        /// <summary>
        /// The plural "Cultures" belongs to the portrait family. It is a different string from the
        /// art family's singular CategoryCulture, so passing one to the other family's lookup
        /// returns nothing.
        /// </summary>
        public const string CategoryCultures = "Cultures";
        public const string CategoryVacation = "Vacation";
        public const string CategoryCelebration = "Celebration";
        /// <summary>
        /// This is the largest portrait category. Looking it up yields its twenty presets in the
        /// order they are written, from Nurse through Fitness Trainer.
        /// </summary>
        public const string CategoryOccupation = "Occupation";

        /// <summary>
        /// These are string keys for a portrait-preset reference slot and an art-preset reference
        /// slot. They are not category names and appear in neither category list, so passing them
        /// to a ForCategory lookup yields an empty sequence.
        /// </summary>
        public const string PresetPortraitReferenceSlot = "preset_portrait";
        public const string PresetArtReferenceSlot = "preset_art";

        /// <summary>
        /// These are art-style category names, a family separate from the portrait categories
        /// above. ArtStylesForCategory matches them with the same exact, case-sensitive comparison.
        /// </summary>
        public const string CategoryClassic = "Classic";
        public const string CategoryCulture = "Culture";
        public const string CategoryComics = "Comics";
        /// <summary>
        /// The space is part of the key, so "TrendingNow" or "Trending now" matches no art preset.
        /// </summary>
        public const string CategoryTrendingNow = "Trending Now";
        public const string CategoryCaricature = "Caricature";
        /// <summary>
        /// This key spells out "and", unlike the portrait key "Movies &amp; TV", which uses an
        /// ampersand. Each must be passed exactly as declared here.
        /// </summary>
        public const string CategorySketchAndWatercolor = "Sketch and Watercolor";

        /// <summary>
        /// This is the display order of the portrait categories. It holds each of the eleven
        /// portrait category constants once, and every entry in PortraitStylePresets uses one of
        /// them. Walking this list and calling PortraitStylesForCategory on each item therefore
        /// reaches every portrait preset exactly once. A new category needs its constant, an entry
        /// here and presets carrying that constant. A constant left out of this list keeps its
        /// presets reachable only by direct lookup. Static fields initialize in textual order, so
        /// this list exists before the preset arrays; it holds only constants, so that order does
        /// not matter.
        /// </summary>
        public static readonly IReadOnlyList<string> PortraitStyleCategories = new[]
        {
            CategorySuperheroes,
            CategoryCelebrities,
            CategoryFantasy,
            CategorySports,
            CategoryTravel,
            CategoryMoviesAndTv,
            CategoryAdventure,
            CategoryCultures,
            CategoryVacation,
            CategoryCelebration,
            CategoryOccupation
        };

        /// <summary>
        /// This is the display order of the art categories, the six art constants each listed once.
        /// Every entry in ArtStylePresets carries one of these six, so iterating this list reaches
        /// all 28 art presets. Art preset texts differ in shape from portrait texts: each is a noun
        /// phrase beginning with "a" or "an" with no closing period. BuildPrompt and ArtStyleClause
        /// supply the surrounding sentence and the final period.
        /// </summary>
        public static readonly IReadOnlyList<string> ArtStyleCategories = new[]
        {
            CategoryClassic,
            CategoryCulture,
            CategoryComics,
            CategoryTrendingNow,
            CategoryCaricature,
            CategorySketchAndWatercolor
        };

        /// <summary>
        /// Filters PortraitStylePresets with LINQ Where, which is deferred. The array is scanned
        /// when the result is enumerated, not when this method returns, and each new enumeration
        /// scans it again. Matching uses string ==, which is ordinal and case-sensitive, and
        /// results keep the array's declaration order. An unknown or misspelled category gives an
        /// empty sequence rather than an exception. The preset array is declared further down, but
        /// the type initializer has finished before any call can run, so it is always populated
        /// here.
        /// </summary>
        public static IEnumerable<AiPortraitPreset> PortraitStylesForCategory(string category) =>
            PortraitStylePresets.Where(p => p.Category == category);

        /// <summary>
        /// Applies the same deferred, ordinal, order-preserving filter as
        /// PortraitStylesForCategory, but over ArtStylePresets only. A portrait category passed
        /// here, such as CategoryCultures, finds nothing because no art preset carries that string.
        /// </summary>
        public static IEnumerable<AiPortraitPreset> ArtStylesForCategory(string category) =>
            ArtStylePresets.Where(p => p.Category == category);

        /// <summary>
        /// Combines a portrait style ("who/how they should appear") with an optional art style
        /// ("a rendering/medium treatment") into a single prompt, preserving identity.
        /// At least one preset should normally be selected; with neither, a generic prompt is used.
        /// </summary>
        public static string BuildPrompt(string? portraitText, string? artText)
        {
            // Exactly one of the four branches below assigns this. The compiler's
            // definite-assignment check guarantees the return never sees it unset.
            string core;
            // The both-present case must be tested first. The next two branches each test one text
            // alone, so placing them earlier would catch this case and silently drop the other
            // text. In every test a null or whitespace-only string counts as absent. A false
            // result from IsNullOrWhiteSpace also lets the compiler treat the string as non-null
            // inside the branch.
            if (!string.IsNullOrWhiteSpace(portraitText) && !string.IsNullOrWhiteSpace(artText))
            {
                // The trimmed portrait text is followed directly by the art clause, which supplies
                // its own leading space. No period is inserted, so the sentence break must come
                // from the portrait text; each shown portrait preset ends with one. Example:
                // "Knight." with "a pencil sketch" gives "Knight. Render the entire image in the
                // following art style: a pencil sketch - apply this only as a rendering/medium
                // treatment ...".
                core = portraitText.Trim() + ArtStyleClause(artText);
            }
            else if (!string.IsNullOrWhiteSpace(portraitText))
            {
                // Portrait text alone is used as written apart from trimming, and no art clause is
                // added. Example: " Knight. " becomes "Knight.", and the identity sentence follows
                // after one space.
                core = portraitText.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(artText))
            {
                // With no portrait text, the art text becomes the object of a new sentence that
                // this line closes with a period. The art text should therefore be a bare noun
                // phrase. Example: the Watercolor preset gives "Transform this photo into a soft,
                // dreamy watercolor painting, gentle color bleeds, light paper texture." The
                // shared ArtStyleClause is not used here because its wording refers to a subject
                // described before it.
                core = $"Transform this photo into {artText.Trim()}.";
            }
            else
            {
                // With neither text given, the core is empty. The result is the identity sentence
                // alone once the TrimStart below strips its leading space.
                core = "";
            }

            // The identity sentence is appended in all four cases, and its leading space separates
            // it from the core. TrimStart only changes the result when the core is empty, because
            // every other core starts with trimmed non-blank text. With core "" the result is
            // "Preserve the person's face, identity, and pose exactly."; with core "Knight." it is
            // "Knight. Preserve the person's face, identity, and pose exactly."
            return (core + " Preserve the person's face, identity, and pose exactly.").TrimStart();
        }

        /// <summary>
        /// Builds the art-style sentence used by both prompt builders. It starts with a space so it
        /// can follow a finished sentence directly, trims the art text, and ends with a period. Its
        /// wording points back to a subject "described above". It therefore reads correctly only
        /// after a portrait text or custom description, which is where both callers place it.
        /// Example: " oil " gives " Render the entire image in the following art style: oil - apply
        /// this only as a rendering/medium treatment ... unchanged."
        /// </summary>
        private static string ArtStyleClause(string artText) =>
            $" Render the entire image in the following art style: {artText.Trim()} - apply this only as a rendering/medium treatment (brushwork, texture, color palette); keep the same subject, setting, and lighting described above unchanged.";
        /// <summary>
        /// Builds a prompt from a free-text description instead of a portrait preset. The
        /// description parameter is non-nullable and is trimmed without a null check, so passing
        /// null throws NullReferenceException. Unlike BuildPrompt, this does not go through the
        /// four-case logic or TrimStart. The fixed opening text always gives a non-blank start, and
        /// the template carries its own identity and all-audiences sentences.
        /// </summary>
        public static string BuildCustomPortraitPrompt(string description, string? artText)
        {
            // Null or blank art text contributes an empty string, so the template below closes up
            // with no extra gap. Otherwise the shared clause, with its leading space, lands right
            // after the period that follows the description.
            string artClause = string.IsNullOrWhiteSpace(artText)
                ? ""
                : ArtStyleClause(artText);

            // The layout is the fixed opening, the trimmed description, a period, the optional art
            // clause, then the base-photo sentence and the audience sentence. The art clause's
            // "described above" refers to the description placed before it. Example: " a pirate
            // captain " with no art text gives "Transform the person in this exact photo into: a
            // pirate captain. Use the photo provided as the base - preserve the person's real
            // face, identity, and pose exactly as shown. Keep the result fully clothed and
            // appropriate for all audiences."
            return $"Transform the person in this exact photo into: {description.Trim()}.{artClause} Use the photo provided as the base - preserve the person's real face, identity, and pose exactly as shown. Keep the result fully clothed and appropriate for all audiences.";
        }

        /// <summary>
        /// These are the portrait presets in display order, grouped by category in the same
        /// sequence as PortraitStyleCategories. Each entry passes AiPortraitPreset a category
        /// constant, a title, a prompt sentence and a .jpg file name. Every prompt sentence begins
        /// with "Transform this person" and ends with a period, which suits BuildPrompt's portrait
        /// text: the art clause and identity sentence then follow after one space. Some entries
        /// carry exclusions inside their text, such as no logos for Astronaut or the camera kept
        /// below eye level for Photographer. Those limits exist only in the string, so editing it
        /// changes what is requested.
        /// </summary>
        public static readonly IReadOnlyList<AiPortraitPreset> PortraitStylePresets = new[]
        {
            // ===== SUPERHEROES =====
            new AiPortraitPreset(CategorySuperheroes, "Caped Hero",
                "Transform this person into a classic caped superhero: form-fitting suit, flowing cape, city skyline background at dusk, dramatic heroic pose lighting.",
                "caped-hero.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Armored Avenger",
                "Transform this person into a high-tech armored superhero, sleek metallic suit with glowing accents, cinematic action-movie lighting, futuristic city background.",
                "armored-avenger.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Web Slinger",
                "Transform this person into an agile acrobatic superhero in a sleek two-tone bodysuit, leaping between city rooftops at sunset, dynamic action pose.",
                "web-slinger.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Masked Vigilante",
                "Transform this person into a dark, brooding vigilante hero: matte black tactical suit, a form-fitting half-mask covering only the eyes (no pointed ears, no cape, no chest emblem), moody night-time city background, dramatic rim lighting.",
                "masked-vigilante.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Wizard Student",
                "Transform this person into a young wizard student: dark academic school robe with house colors, a wand in hand, standing in a magical castle library background with floating candles.",
                "wizard-student.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Speedster",
                "Transform this person into a lightning-fast speedster superhero: sleek aerodynamic suit with lightning bolt accents, motion-blurred city street background, dynamic running pose.",
                "speedster.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Elemental Guardian",
                "Transform this person into an elemental guardian superhero: suit wreathed in swirling fire and ice energy, dramatic stormy sky background, powerful stance.",
                "elemental-guardian.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Telekinetic Protector",
                "Transform this person into a telekinetic superhero: flowing cape, objects and debris floating around them, glowing psychic energy, dramatic urban rooftop background.",
                "telekinetic-protector.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Cyber Soldier",
                "Transform this person into a high-tech cyber soldier superhero: sleek exosuit armor with holographic HUD accents, futuristic battlefield background.",
                "cyber-soldier.jpg"),
            new AiPortraitPreset(CategorySuperheroes, "Shapeshifter Hero",
                "Transform this person into a shapeshifting superhero mid-transformation: shimmering energy aura, forest clearing background, dynamic action pose.",
                "shapeshifter-hero.jpg"),

            // ===== CELEBRITIES =====
            new AiPortraitPreset(CategoryCelebrities, "Red Carpet Star",
                "Transform this person into a glamorous red-carpet movie star portrait: elegant designer outfit, flashing camera lights in the background, like a magazine cover.",
                "red-carpet-star.jpg"),
            new AiPortraitPreset(CategoryCelebrities, "Golden Age Hollywood",
                "Transform this person into a 1950s Golden Age Hollywood film star portrait: classic studio backdrop, soft glamour lighting, elegant vintage attire.",
                "golden-age-hollywood.jpg"),
            new AiPortraitPreset(CategoryCelebrities, "Pop Star",
                "Transform this person into a modern pop music star on stage: bold stylish outfit, concert stage lighting with crowd silhouettes in the background, dynamic performance energy.",
                "pop-star.jpg"),
            new AiPortraitPreset(CategoryCelebrities, "K-Drama Lead",
                "Transform this person into a stylish Korean drama lead actor portrait: soft cinematic lighting, trendy modern fashion, dreamy pastel-toned city background.",
                "k-drama-lead.jpg"),

            // ===== FANTASY =====
            new AiPortraitPreset(CategoryFantasy, "Elven Ranger",
                "Transform this person into a mystical elven ranger: ornate leather and leaf-patterned armor, pointed ears, bow in hand, standing in an enchanted glowing forest.",
                "elven-ranger.jpg"),
            new AiPortraitPreset(CategoryFantasy, "Dragon Rider",
                "Transform this person into a legendary dragon rider: weathered leather flight gear, standing before a majestic dragon, dramatic cliffside backdrop with clouds below.",
                "dragon-rider.jpg"),
            new AiPortraitPreset(CategoryFantasy, "Enchanted Fairy",
                "Transform this person into an enchanted fairy: delicate glowing wings, a flowing nature-inspired gown, surrounded by glowing fireflies in a moonlit garden.",
                "enchanted-fairy.jpg"),
            new AiPortraitPreset(CategoryFantasy, "Medieval Knight",
                "Transform this person into a noble medieval knight: polished plate armor, a flowing cape, standing before a grand stone castle at sunset.",
                "medieval-knight.jpg"),
            new AiPortraitPreset(CategoryFantasy, "Mystic Sorcerer",
                "Transform this person into a powerful mystic sorcerer: ornate flowing robes, swirling magical energy around their hands, standing in an ancient mystical library.",
                "mystic-sorcerer.jpg"),

            // ===== SPORTS =====
            new AiPortraitPreset(CategorySports, "Basketball Star",
                "Transform this person into a professional basketball star: team jersey, mid-action jump shot pose, packed stadium crowd and bright arena lights in the background.",
                "basketball-star.jpg"),
            new AiPortraitPreset(CategorySports, "Soccer Champion",
                "Transform this person into a championship soccer player: team kit, dynamic mid-kick action pose, roaring stadium crowd in the background under bright floodlights.",
                "soccer-champion.jpg"),
            new AiPortraitPreset(CategorySports, "Boxing Champion",
                "Transform this person into a boxing champion: gloves raised in a victory pose, a championship belt around the waist, dramatic spotlight in a packed boxing arena.",
                "boxing-champion.jpg"),
            new AiPortraitPreset(CategorySports, "Olympic Athlete",
                "Transform this person into an Olympic track athlete: national team uniform, powerful mid-sprint pose, stadium crowd and celebratory banners in the background.",
                "olympic-athlete.jpg"),
            new AiPortraitPreset(CategorySports, "Pro Skater",
                "Transform this person into a professional skateboarder: casual streetwear, mid-air trick pose over a sunset skate park, dynamic action energy.",
                "pro-skater.jpg"),
            new AiPortraitPreset(CategorySports, "Tennis Champion",
                "Transform this person into a championship tennis player: mid-swing action pose, packed stadium crowd at a grand slam final.",
                "tennis-champion.jpg"),
            new AiPortraitPreset(CategorySports, "Swimming Champion",
                "Transform this person into a competitive swimmer: mid-stroke action in a pool lane, splashing water, championship swim meet background.",
                "swimming-champion.jpg"),
            new AiPortraitPreset(CategorySports, "Golf Pro",
                "Transform this person into a professional golfer: mid-swing follow-through pose, lush green golf course fairway background.",
                "golf-pro.jpg"),
            new AiPortraitPreset(CategorySports, "Baseball All-Star",
                "Transform this person into a baseball all-star: mid-swing batting pose, packed stadium under bright floodlights.",
                "baseball-all-star.jpg"),
            new AiPortraitPreset(CategorySports, "Gridiron Football Star",
                "Transform this person into an American football star: mid-play action pose in full uniform, roaring stadium crowd background.",
                "gridiron-football-star.jpg"),
            new AiPortraitPreset(CategorySports, "Surfing Champion",
                "Transform this person into a professional surfer riding a large ocean wave, dramatic spray and sunset sky background.",
                "surfing-champion.jpg"),
            new AiPortraitPreset(CategorySports, "Ice Hockey Star",
                "Transform this person into an ice hockey star: mid-action pose on the rink, packed arena crowd background.",
                "ice-hockey-star.jpg"),

            // ===== TRAVEL =====
            new AiPortraitPreset(CategoryTravel, "Parisian Getaway",
                "Transform this person into a stylish traveler exploring Paris: chic outfit, standing on a cobblestone street with the Eiffel Tower in the background at golden hour.",
                "parisian-getaway.jpg"),
            new AiPortraitPreset(CategoryTravel, "Tropical Beach Escape",
                "Transform this person relaxing on a tropical beach getaway: light breezy resort wear, turquoise ocean and palm trees in the background, warm sunset lighting.",
                "tropical-beach-escape.jpg"),
            new AiPortraitPreset(CategoryTravel, "Tokyo Night Explorer",
                "Transform this person into a night explorer in Tokyo: trendy streetwear, standing amid glowing neon signs and busy city streets at night.",
                "tokyo-night-explorer.jpg"),
            new AiPortraitPreset(CategoryTravel, "Safari Adventurer",
                "Transform this person into a safari adventurer: khaki explorer outfit, wide-brim hat, golden savanna landscape with distant wildlife at sunset.",
                "safari-adventurer.jpg"),
            new AiPortraitPreset(CategoryTravel, "Mountain Trekker",
                "Transform this person into a mountain trekker: rugged outdoor gear, standing atop a scenic mountain peak with dramatic clouds and sweeping valley views.",
                "mountain-trekker.jpg"),
            new AiPortraitPreset(CategoryTravel, "Great Wall Wanderer",
                "Transform this person walking along the Great Wall of China, dramatic mountain ridgeline background at sunrise.",
                "great-wall-wanderer.jpg"),
            new AiPortraitPreset(CategoryTravel, "Pyramids of Giza",
                "Transform this person standing before the Pyramids of Giza and the Sphinx, golden desert sands and clear blue sky.",
                "pyramids-of-giza.jpg"),
            new AiPortraitPreset(CategoryTravel, "Machu Picchu Trekker",
                "Transform this person standing before the ancient ruins of Machu Picchu, dramatic misty Andes mountain backdrop.",
                "machu-picchu-trekker.jpg"),
            new AiPortraitPreset(CategoryTravel, "Roman Colosseum",
                "Transform this person standing before the ancient Roman Colosseum, warm golden-hour Mediterranean light.",
                "roman-colosseum.jpg"),
            new AiPortraitPreset(CategoryTravel, "Taj Mahal Visitor",
                "Transform this person standing before the Taj Mahal, reflecting pool in the foreground, soft pastel sunrise sky.",
                "taj-mahal-visitor.jpg"),
            new AiPortraitPreset(CategoryTravel, "New York City Explorer",
                "Transform this person standing amid the bright lights and skyscrapers of a New York City street, iconic yellow cabs in the background.",
                "nyc-explorer.jpg"),
            new AiPortraitPreset(CategoryTravel, "Venice Canal Romantic",
                "Transform this person on a gondola along a scenic Venice canal, colorful historic buildings lining the water.",
                "venice-canal-romantic.jpg"),

            // ===== MOVIES & TV =====
            new AiPortraitPreset(CategoryMoviesAndTv, "Film Noir Detective",
                "Transform this person into a hard-boiled film noir detective: trench coat, fedora, rain-slicked city alley at night, dramatic shadows and neon signage.",
                "film-noir-detective.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Action Movie Star",
                "Transform this person into a blockbuster action movie hero: tactical gear, explosive background with debris and smoke, intense determined expression.",
                "action-movie-star.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Secret Agent",
                "Transform this person into a suave secret agent: sharp tailored suit, high-tech gadgets, elegant casino or embassy backdrop.",
                "secret-agent.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Space Opera Hero",
                "Transform this person into a space opera hero: sleek futuristic flight suit, alien starship bridge or starfield backdrop, epic sci-fi lighting.",
                "space-opera-hero.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Musical Film Star",
                "Transform this person into a musical film star mid-performance: glamorous stage costume, spotlight, grand theater stage background.",
                "musical-film-star.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Wild West Gunslinger",
                "Transform this person into a wild west gunslinger: dusty cowboy hat and boots, saloon or desert frontier town backdrop, golden-hour lighting.",
                "wild-west-gunslinger.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "News Anchor",
                "Transform this person into a sharp TV news anchor: professional blazer, studio news desk background with city skyline graphics.",
                "news-anchor.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Romantic Lead",
                "Transform this person into a charming romantic-comedy lead: stylish casual outfit, warm sunlit city street or cafe background, candid joyful expression.",
                "romantic-lead.jpg"),
            new AiPortraitPreset(CategoryMoviesAndTv, "Courtroom Drama Star",
                "Transform this person into the lead of a courtroom drama: sharp formal suit, dramatic courtroom backdrop, confident commanding pose.",
                "courtroom-drama-star.jpg"),

            // ===== ADVENTURE =====
            new AiPortraitPreset(CategoryAdventure, "Jungle Explorer",
                "Transform this person into a jungle explorer: rugged expedition gear, machete in hand, dense tropical rainforest background with vines and waterfalls.",
                "jungle-explorer.jpg"),
            new AiPortraitPreset(CategoryAdventure, "Treasure Hunter",
                "Transform this person into a daring treasure hunter: weathered leather jacket and satchel, ancient temple ruins background, dramatic torchlight.",
                "treasure-hunter.jpg"),
            new AiPortraitPreset(CategoryAdventure, "Arctic Expedition",
                "Transform this person into an arctic explorer: heavy insulated expedition gear, snow-covered glacier and icy peaks background.",
                "arctic-expedition.jpg"),
            new AiPortraitPreset(CategoryAdventure, "Desert Nomad",
                "Transform this person into a desert adventurer: flowing desert robes and headscarf, vast sand dune landscape at sunset.",
                "desert-nomad.jpg"),
            new AiPortraitPreset(CategoryAdventure, "Cave Explorer",
                "Transform this person into a cave explorer: headlamp and climbing gear, dramatic underground cavern with glowing crystals.",
                "cave-explorer.jpg"),

            // ===== CULTURES =====
            new AiPortraitPreset(CategoryCultures, "Japanese Elegance",
                "Transform this person wearing an elegant traditional Japanese kimono, standing before a serene cherry blossom garden with soft afternoon light.",
                "japanese-elegance.jpg"),
            new AiPortraitPreset(CategoryCultures, "Indian Royalty",
                "Transform this person in elegant traditional Indian royal attire with rich embroidered fabric and jewelry, standing before an ornate palace courtyard.",
                "indian-royalty.jpg"),
            new AiPortraitPreset(CategoryCultures, "Scottish Highland Heritage",
                "Transform this person in traditional Scottish Highland dress with tartan kilt, standing before misty green highland hills.",
                "scottish-highland-heritage.jpg"),
            new AiPortraitPreset(CategoryCultures, "West African Heritage",
                "Transform this person in vibrant traditional West African formal attire with bold woven patterns, standing before a warm golden savanna backdrop.",
                "west-african-heritage.jpg"),
            new AiPortraitPreset(CategoryCultures, "Mexican Fiesta Heritage",
                "Transform this person in elegant traditional Mexican folk attire with vivid embroidery, standing before a colorful festive plaza background.",
                "mexican-fiesta-heritage.jpg"),
            new AiPortraitPreset(CategoryCultures, "Korean Hanbok Elegance",
                "Transform this person wearing an elegant traditional Korean hanbok, standing before a peaceful palace garden.",
                "korean-hanbok-elegance.jpg"),

            // ===== VACATION =====
            new AiPortraitPreset(CategoryVacation, "Cruise Ship Getaway",
                "Transform this person relaxing on the deck of a luxury cruise ship, sparkling open ocean and clear sky background.",
                "cruise-ship-getaway.jpg"),
            new AiPortraitPreset(CategoryVacation, "Ski Resort Retreat",
                "Transform this person at a cozy mountain ski resort, snow-capped peaks and a crackling lodge fireplace glow in the background.",
                "ski-resort-retreat.jpg"),
            new AiPortraitPreset(CategoryVacation, "Tropical Poolside Resort",
                "Transform this person relaxing at a tropical infinity pool resort: light breezy resort wear, sparkling pool and ocean horizon background, warm sunset lighting.",
                "tropical-poolside-resort.jpg"),
            new AiPortraitPreset(CategoryVacation, "Road Trip Wanderer",
                "Transform this person on a scenic road trip, leaning against a classic convertible on an open desert highway at golden hour.",
                "road-trip-wanderer.jpg"),
            new AiPortraitPreset(CategoryVacation, "Camping Under the Stars",
                "Transform this person camping in the great outdoors, a glowing campfire and a sky full of stars in the background.",
                "camping-under-stars.jpg"),
            new AiPortraitPreset(CategoryVacation, "Spa Wellness Retreat",
                "Transform this person at a tranquil spa wellness retreat, soft candlelight and a serene garden background.",
                "spa-wellness-retreat.jpg"),

            // ===== CELEBRATION =====
            new AiPortraitPreset(CategoryCelebration, "Christmas Magic",
                "Transform this person into a festive Christmas scene: cozy holiday sweater, warmly lit Christmas tree and twinkling lights background, gentle falling snow.",
                "christmas-magic.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Halloween Night",
                "Transform this person into a fun spooky Halloween scene: playful costume attire, glowing jack-o-lanterns and a moonlit misty background.",
                "halloween-night.jpg"),
            new AiPortraitPreset(CategoryCelebration, "New Year's Countdown",
                "Transform this person celebrating New Year's Eve: glamorous party attire, dazzling fireworks and confetti background at midnight.",
                "new-years-countdown.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Autumn Elegance",
                "Transform this person into a cozy autumn portrait: warm knit sweater, golden falling leaves and soft autumn light background.",
                "autumn-elegance.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Fall Harvest",
                "Transform this person at a fall harvest festival: flannel and denim outfit, pumpkin patch and hay bales background, warm afternoon light.",
                "fall-harvest.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Spring Bloom",
                "Transform this person into a fresh spring portrait: light pastel outfit, blooming flower garden background, soft morning sunlight.",
                "spring-bloom.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Rainy Day Charm",
                "Transform this person on a charming rainy day: stylish raincoat and umbrella, glistening city street reflections background.",
                "rainy-day-charm.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Summer Sunshine",
                "Transform this person into a bright summer portrait: breezy summer outfit, sunny beach or park background, vibrant blue sky.",
                "summer-sunshine.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Easter Celebration",
                "Transform this person celebrating Easter: pastel spring outfit, blooming garden with decorated eggs and flowers background.",
                "easter-celebration.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Thanksgiving Gathering",
                "Transform this person at a warm Thanksgiving gathering: cozy autumn attire, festive table with warm candlelight background.",
                "thanksgiving-gathering.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Lunar New Year",
                "Transform this person celebrating Lunar New Year: elegant festive red and gold attire, glowing lanterns and fireworks background.",
                "lunar-new-year.jpg"),
            new AiPortraitPreset(CategoryCelebration, "Diwali Festival of Lights",
                "Transform this person celebrating Diwali: elegant festive attire, glowing oil lamps and fireworks background.",
                "diwali-festival-of-lights.jpg"),

            // ===== OCCUPATION =====
            new AiPortraitPreset(CategoryOccupation, "Nurse",
                "Transform this person into a caring nurse: professional scrubs, warm hospital ward background, compassionate confident expression.",
                "nurse.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Engineer",
                "Transform this person into an engineer: hard hat and safety vest, blueprint plans and industrial site background.",
                "engineer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Astronaut",
                "Transform this person into an astronaut: full plain white space suit with helmet, no logos, patches, or flags of any kind, dramatic backdrop of Earth from space or a lunar surface.",
                "astronaut.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Police Officer",
                "Transform this person into a police officer: professional uniform, city street patrol background, confident authoritative stance.",
                "police-officer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Firefighter",
                "Transform this person into a firefighter: full turnout gear and helmet, dramatic fire truck and station background.",
                "firefighter.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Photographer",
                "Transform this person into a professional photographer: camera hanging around their neck or held at chest level (not raised to their eye), no visible brand name or logo on the camera, face clearly visible, scenic outdoor shoot location background.",
                "photographer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Construction Worker",
                "Transform this person into a construction worker: hard hat and tool belt, building site with cranes background.",
                "construction-worker.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Lawyer",
                "Transform this person into a sharp lawyer: tailored formal suit, impressive law office or courtroom background.",
                "lawyer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Software Developer",
                "Transform this person into a software developer: casual tech attire, modern office with multiple glowing monitors background.",
                "software-developer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Real Estate Agent",
                "Transform this person into a real estate agent: polished business attire, elegant modern home exterior background.",
                "real-estate-agent.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Marketing Professional",
                "Transform this person into a marketing professional: sharp business casual attire, creative modern office background with branding boards.",
                "marketing-professional.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Music DJ",
                "Transform this person into a music DJ: stylish outfit at a DJ booth, pulsing colorful concert lights background.",
                "music-dj.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Pilot",
                "Transform this person into an airline pilot: crisp pilot uniform with cap, aircraft cockpit background.",
                "pilot.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Wildlife Explorer",
                "Transform this person into a wildlife explorer: khaki field gear and binoculars, savanna landscape with distant wildlife background.",
                "wildlife-explorer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Chef",
                "Transform this person into a professional chef: chef's whites and hat, bustling gourmet kitchen background.",
                "chef.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Seafarer",
                "Transform this person into a seafaring sailor: nautical uniform, ship deck with open ocean background.",
                "seafarer.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Scientist",
                "Transform this person into a scientist: lab coat and safety goggles, modern research laboratory background.",
                "scientist.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Barista",
                "Transform this person into a skilled barista: apron and coffee-shop attire, cozy espresso bar background with latte art.",
                "barista.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Coffee Shop Owner",
                "Transform this person as a cozy coffee shop owner: warm casual apron, rustic cafe interior background with hanging plants.",
                "coffee-shop-owner.jpg"),
            new AiPortraitPreset(CategoryOccupation, "Fitness Trainer",
                "Transform this person into a fitness trainer: athletic activewear, modern gym background with equipment.",
                "fitness-trainer.jpg")
        };

        // ---------- ART STYLES (rendered image treatment) ----------

        public static readonly IReadOnlyList<AiPortraitPreset> ArtStylePresets = new[]
        {
            // ===== CLASSIC =====
            new AiPortraitPreset(CategoryClassic, "Oil Painting",
                "a rich, textured classical oil painting, visible brushstrokes, warm museum-gallery lighting",
                "oil-painting.jpg"),
            new AiPortraitPreset(CategoryClassic, "Renaissance Portrait",
                "a classical Renaissance oil portrait, rich warm tones, soft chiaroscuro lighting, ornate detail",
                "renaissance-portrait.jpg"),
            new AiPortraitPreset(CategoryClassic, "Baroque Grandeur",
                "a dramatic Baroque-era painting, deep shadows and golden highlights, opulent regal detail",
                "baroque-grandeur.jpg"),
            new AiPortraitPreset(CategoryClassic, "Impressionist Brushwork",
                "a dreamy Impressionist painting, soft visible brushstrokes, gentle natural light and color",
                "impressionist-brushwork.jpg"),
            new AiPortraitPreset(CategoryClassic, "Marble Sculpture",
                "a classical white marble sculpture bust, elegant carved detail, museum pedestal lighting",
                "marble-sculpture.jpg"),

            // ===== CULTURE =====
            new AiPortraitPreset(CategoryCulture, "Pop Art",
                "a bold Andy Warhol-style pop art piece, flat vibrant color blocks, high contrast, halftone dot texture",
                "pop-art.jpg"),
            new AiPortraitPreset(CategoryCulture, "Cyberpunk",
                "a neon-lit cyberpunk digital illustration, glowing pink and blue lighting accents, futuristic sci-fi mood",
                "cyberpunk.jpg"),
            new AiPortraitPreset(CategoryCulture, "Modern 3D",
                "a polished modern 3D-rendered character illustration, smooth stylized shading, vibrant clean colors",
                "modern-3d.jpg"),
            new AiPortraitPreset(CategoryCulture, "Psychedelic",
                "a vivid psychedelic art piece, swirling kaleidoscopic colors and trippy patterns",
                "psychedelic.jpg"),
            new AiPortraitPreset(CategoryCulture, "Film Noir",
                "a moody film noir illustration, stark black-and-white high contrast lighting, dramatic shadows",
                "film-noir-style.jpg"),
            new AiPortraitPreset(CategoryCulture, "Steampunk",
                "an ornate steampunk illustration, brass gears and Victorian-industrial detail, warm sepia tones",
                "steampunk.jpg"),
            new AiPortraitPreset(CategoryCulture, "Vaporwave",
                "a retro vaporwave aesthetic, neon pink and cyan gradients, glitch and grid patterns",
                "vaporwave.jpg"),
            new AiPortraitPreset(CategoryCulture, "Low Poly",
                "a stylized low-poly 3D illustration, faceted geometric shading, clean minimal color palette",
                "low-poly.jpg"),

            // ===== COMICS =====
            new AiPortraitPreset(CategoryComics, "Anime",
                "a vibrant Japanese anime-style illustration, clean line art, expressive eyes, soft cel-shaded coloring",
                "anime.jpg"),
            new AiPortraitPreset(CategoryComics, "Comic Book Ink",
                "a bold comic book illustration, thick ink outlines, flat cel-shaded colors and halftone dot shading",
                "comic-book-ink.jpg"),
            new AiPortraitPreset(CategoryComics, "Manga Style",
                "a Japanese manga-style illustration, expressive linework, dramatic screentone shading",
                "manga-style.jpg"),
            new AiPortraitPreset(CategoryComics, "Graphic Novel Noir",
                "a gritty graphic-novel illustration, high-contrast ink washes, dramatic shadow",
                "graphic-novel-noir.jpg"),
            new AiPortraitPreset(CategoryComics, "Superhero Comic Splash",
                "a dynamic superhero comic-book splash-page illustration, bold action linework and vibrant color",
                "superhero-comic-splash.jpg"),

            // ===== TRENDING NOW =====
            new AiPortraitPreset(CategoryTrendingNow, "Soft Animated Film",
                "a soft, painterly animated-film illustration style, warm gentle lighting, whimsical hand-painted detail",
                "soft-animated-film.jpg"),
            new AiPortraitPreset(CategoryTrendingNow, "Glossy 3D Animation",
                "a glossy modern 3D animated-film character style, expressive stylized features, vibrant cinematic lighting",
                "glossy-3d-animation.jpg"),
            new AiPortraitPreset(CategoryTrendingNow, "Y2K Aesthetic",
                "a nostalgic Y2K-style digital illustration, glossy chrome accents and bright saturated colors",
                "y2k-aesthetic.jpg"),
            new AiPortraitPreset(CategoryTrendingNow, "Dreamcore Aesthetic",
                "a dreamy soft-focus aesthetic illustration, pastel color grading, hazy nostalgic glow",
                "dreamcore-aesthetic.jpg"),

            // ===== CARICATURE =====
            new AiPortraitPreset(CategoryCaricature, "Classic Caricature",
                "a fun exaggerated caricature drawing, playful oversized features, bold expressive linework",
                "classic-caricature.jpg"),
            new AiPortraitPreset(CategoryCaricature, "Digital Caricature",
                "a vibrant digital caricature illustration, bold exaggerated proportions, bright clean colors",
                "digital-caricature.jpg"),

            // ===== SKETCH AND WATERCOLOR =====
            new AiPortraitPreset(CategorySketchAndWatercolor, "Watercolor",
                "a soft, dreamy watercolor painting, gentle color bleeds, light paper texture",
                "watercolor.jpg"),
            new AiPortraitPreset(CategorySketchAndWatercolor, "Pencil Sketch",
                "a detailed graphite pencil sketch, fine cross-hatch shading, clean white background",
                "pencil-sketch.jpg"),
            new AiPortraitPreset(CategorySketchAndWatercolor, "Charcoal Drawing",
                "a bold charcoal drawing, dramatic smudged shading, expressive rough texture",
                "charcoal-drawing.jpg"),
            new AiPortraitPreset(CategorySketchAndWatercolor, "Ink Wash Sketch",
                "a loose ink wash sketch, flowing brushed linework, minimal monochrome tones",
                "ink-wash-sketch.jpg")
        };
    }
}
