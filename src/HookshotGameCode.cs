/*
 * Runs a small fishing arcade game on a fixed-tick framework. Update and Draw each switch on
 * gameState, which moves from the boot and title screens through an entry animation, a level
 * banner and play, then on to game over and high scores. SetGameState zeroes frame, so every
 * state's timers count from the moment it is entered. Initialize builds eight LevelInfo records,
 * and StartLevel turns the chosen one into fresh fish, enemy, bubble and mine lists plus map
 * visuals. During play UpdateGame moves the hook from the stick, fires bubbles from the cursor and
 * spawns by frame modulo; it ends the level on the catch target, or the game on too many escapes
 * or a mine hit. Fish, enemies, bubbles and mines are nested classes that keep their own state and
 * draw through the IDrawSprite callback.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Meldator.NeoRetroBox.Hookshot {

    /// <summary>
    /// Implements IDrawSprite so the nested fish, enemy, mine and bubble classes can draw. They
    /// hold no reference to this instance, so DrawSprite is passed into their Draw calls.
    /// </summary>
    public class HookshotGameCode : GameCode, IDrawSprite {
        #region Constants

        private const int TILE_WIDTH = 8;
        private const int TILE_HEIGHT = 8;
        private const int HALF_TILE_WIDTH = 4;
        private const int HALF_TILE_HEIGHT = 4;
        /// <summary>
        /// Length of one tick in seconds. MovingObject multiplies its per-second velocities by it,
        /// and bubble lifetimes count down by it, so a 4-second bubble lasts about 120 ticks.
        /// </summary>
        private const float SECONDS_PER_TICK = 1f / 30;
        private const int SEAFLOOR_HEIGHT = 16;
        private const int SEAWEED_FLIP_INTERVAL = 60;
        /// <summary>
        /// Stick deflection is scaled by this and then rounded to whole pixels. At 1, a deflection
        /// of 0.7 rounds to a 1-pixel step and 0.3 rounds to no movement at all.
        /// </summary>
        private const int HOOK_MOVESPEED = 1;
        private const int SHOOT_DURATION = 4;
        /// <summary>
        /// Both durations count ticks inside UpdateCursor. A held button fires once every 60 ticks,
        /// because the reload counter is set to 60 and decremented in the same call, then reaches 0
        /// at the end of the 59th tick after that.
        /// </summary>
        private const int SHOOT_RELOAD_DURATION = 60;

        private const int S_HOOK = 43;
        private const int S_HOOKATTACH = 39;
        private const int S_HOOKFACE_DOWN = 40;
        private const int S_HOOKFACE_UP = 41;
        private const int S_HOOKFACE_HIT = 42;

        private const int S_CROSSHAIR = 48;
        private const int S_CROSSHAIR_RELOADING = 112;

        private const int S_WATERSURFACE_1 = 32;
        private const int S_WATERSURFACE_2 = 33;

        private const int S_CLOUD_SINGLE = 47;
        private const int S_CLOUD_3_WIDE = 44;

        // fish sprites
        private const int S_SMALLFISH_GREEN = 49;
        private const int S_SMALLFISH_YELLOW = 50;
        private const int S_SMALLFISH_RED = 51;
        private const int S_SMALLFISH_CLOWN = 64;
        private const int S_SMALLFISH_ANGLER = 65;
        private const int S_SMALLFISH_RAINBOW = 83;
        private const int S_MIDFISH1 = 66;

        private const int S_EEL1_BASE = 80;
        private const int S_EEL1_TAIL1 = 81;
        private const int S_EEL1_TAIL2 = 82;

        /// <summary>
        /// UpdateFishes splits each fish's 120-tick bob cycle into four 30-tick steps with y
        /// offsets of -1, 0, 1 and 0.
        /// </summary>
        private const int FISH_Y_OFFSET_INTERVAL = 120;
        private const int FISH_Y_OFFSET_PERIOD = 30;

        /// <summary>
        /// Fish.UpdateAnimation wraps each fish's animationFrame into the range 0..15 with this
        /// interval.
        /// </summary>
        private const int FISH_ANIMATION_INTERVAL = 16;
        private const int FISH_ANIMATION_PERIOD = 8;

        // music packs
        private const int MUSIC_TITLE = 0;
        private const int MUSIC_GAME = 1;

        // sounds
        private const int SOUND_GAME_OVER = 0;
        private const int SOUND_FISH_HOOKED = 10;
        private const int SOUND_FISH_CAUGHT = 11;
        private const int SOUND_FISH_ESCAPE = 12;
        private const int SOUND_MAKE_BUBBLE = 20;
        private const int SOUND_MINE_EXPLODE = 30;
        #endregion

        public HookshotGameCode(GameParameters gameParameters, GameContent gameContent,
            FrameBuffer frameBuffer) : base(gameParameters, gameContent, frameBuffer) {
          
        }

        protected override void Initialize() {
            Reset();
            levels = new List<LevelInfo>();
            // Row-major tile ids for a 16×16 map, shared by every level. SetupMapVisuals copies
            // entry iy*width+ix into map cell (ix, iy), so the array must hold width*height
            // entries.
            var tiles = new int[] {
                31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31,
                31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31, 31,
                30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30,
                23, 24, 25, 25, 25, 26, 26, 26, 26, 26, 26, 25, 25, 25, 24, 27,
                29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29,
                29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29, 29,
                20, 21, 21, 21, 22, 22, 22, 22, 22, 22, 22, 22, 21, 21, 21, 20,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28,
                18, 19, 18, 19, 18, 19, 18, 19, 18, 19, 18, 19, 18, 19, 18, 19,
                16, 17, 16, 17, 16, 17, 16, 17, 16, 17, 16, 17, 16, 17, 16, 17
            };

            // setup levels
            var level1 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 5,
                initialFishSpawnCount = 2,
                fishSpawnInterval = 90,
                maxFishCount = 3,
                width = 16,
                height = 16,
                kelpCount = 0,
                tiles = tiles,
            };
            // Weights are repeat counts in WeightedCollection: with green at 3 and yellow at 2,
            // each spawn picks green 3 times in 5. Level 1 sets no enemyTypes. That works only
            // because maxEnemyCount and initialEnemySpawnCount both stay 0, so SpawnRandomEnemy is
            // never reached.
            level1.fishTypes.Add(FishType.SmallGreen, 3);
            level1.fishTypes.Add(FishType.SmallYellow, 2);

            levels.Add(level1);

            // Spawn intervals are tick counts compared against frame. A fishSpawnInterval of 70
            // means a fish is tried every 70 ticks, and the try is skipped while maxFishCount fish
            // are already live.
            var level2 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 10,
                initialFishSpawnCount = 2,
                fishSpawnInterval = 70,
                maxFishCount = 4,
                kelpCount = 1,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 1,
                initialEnemySpawnCount = 0,
                enemySpawnInterval = 120,
                width = 16,
                height = 16,
                tiles = tiles,
            };

            level2.fishTypes.Add(FishType.SmallGreen, 3);
            level2.fishTypes.Add(FishType.SmallYellow, 2);
            level2.fishTypes.Add(FishType.SmallRed, 1);
            level2.enemyTypes.Add(EnemyType.Robotrap, 1);

            levels.Add(level2);

            var level3 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 25,
                initialFishSpawnCount = 2,
                fishSpawnInterval = 65,
                maxFishCount = 5,
                kelpCount = 2,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 1,
                initialEnemySpawnCount = 0,
                enemySpawnInterval = 120,
                width = 16,
                height = 16,
                tiles = tiles,
            };
            level3.fishTypes.Add(FishType.SmallGreen, 4);
            level3.fishTypes.Add(FishType.SmallYellow, 4);
            level3.fishTypes.Add(FishType.SmallRed, 4);
            level3.fishTypes.Add(FishType.SmallClown, 1);
            level3.enemyTypes.Add(EnemyType.Cyberchomp, 1);

            levels.Add(level3);

            var level4 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 50,
                initialFishSpawnCount = 3,
                fishSpawnInterval = 50,
                maxFishCount = 6,
                kelpCount = 2,
                mineCount = 1,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 2,
                initialEnemySpawnCount = 0,
                enemySpawnInterval = 90,
                width = 16,
                height = 16,
                tiles = tiles,
            };
            level4.fishTypes.Add(FishType.SmallGreen, 2);
            level4.fishTypes.Add(FishType.SmallYellow, 3);
            level4.fishTypes.Add(FishType.SmallRed, 4);
            level4.fishTypes.Add(FishType.SmallClown, 1);
            level4.fishTypes.Add(FishType.SmallAngler, 1);
            level4.enemyTypes.Add(EnemyType.Robotrap, 1);             
            level4.enemyTypes.Add(EnemyType.Cyberchomp, 1);             

            levels.Add(level4);

            var level5 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 100,
                initialFishSpawnCount = 3,
                fishSpawnInterval = 45,
                maxFishCount = 6,
                kelpCount = 2,
                mineCount = 2,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 2,
                initialEnemySpawnCount = 0,
                enemySpawnInterval = 90,
                width = 16,
                height = 16,
                tiles = tiles,
            };
            level5.fishTypes.Add(FishType.SmallYellow, 2);
            level5.fishTypes.Add(FishType.SmallRed, 3);
            level5.fishTypes.Add(FishType.SmallClown, 2);
            level5.fishTypes.Add(FishType.SmallAngler, 1);
            level5.fishTypes.Add(FishType.SmallRainbow, 1);
            level5.enemyTypes.Add(EnemyType.Robotrap, 1);
            level5.enemyTypes.Add(EnemyType.Cyberchomp, 1);

            levels.Add(level5);

            // mineSpeed is in pixels per second. Levels 4 and 5 leave it at 0, so their mines stay
            // put. At 1 here, a mine moves one pixel about every 30 ticks on each axis.
            var level6 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 500,
                initialFishSpawnCount = 3,
                fishSpawnInterval = 40,
                maxFishCount = 6,
                kelpCount = 2,
                mineCount = 2,
                mineSpeed = 1f,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 2,
                initialEnemySpawnCount = 1,
                enemySpawnInterval = 90,
                width = 16,
                height = 16,
                tiles = tiles,
            };
            level6.fishTypes.Add(FishType.SmallYellow, 1);
            level6.fishTypes.Add(FishType.SmallRed, 1);
            level6.fishTypes.Add(FishType.SmallClown, 3);
            level6.fishTypes.Add(FishType.SmallAngler, 2);                
            level6.fishTypes.Add(FishType.SmallRainbow, 1);
            level6.enemyTypes.Add(EnemyType.Robotrap, 1);
            level6.enemyTypes.Add(EnemyType.Cyberchomp, 1);

            levels.Add(level6);

            var level7 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 999,
                initialFishSpawnCount = 3,
                fishSpawnInterval = 35,
                maxFishCount = 6,
                kelpCount = 3,
                mineCount = 2,
                mineSpeed = 3f,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 2,
                initialEnemySpawnCount = 1,
                enemySpawnInterval = 90,
                width = 16,
                height = 16,
                tiles = tiles,
            };
            level7.fishTypes.Add(FishType.SmallClown, 3);
            level7.fishTypes.Add(FishType.SmallAngler, 2);                
            level7.fishTypes.Add(FishType.SmallRainbow, 1);
            level7.enemyTypes.Add(EnemyType.Robotrap, 1);
            level7.enemyTypes.Add(EnemyType.Cyberchomp, 1);

            levels.Add(level7);

            // Both spawns are checked every 5 ticks, with caps of 20 fish and 20 enemies. The only
            // fish type is the rainbow, worth 5000 points per catch.
            var level8 = new LevelInfo() {
                fishTypes = new WeightedCollection<FishType>(),
                collectTarget = 999,
                initialFishSpawnCount = 6,
                fishSpawnInterval = 5,
                maxFishCount = 20,
                kelpCount = 3,
                mineCount = 2,
                mineSpeed = 6f,
                enemyTypes = new WeightedCollection<EnemyType>(),
                maxEnemyCount = 20,
                initialEnemySpawnCount = 2,
                enemySpawnInterval = 5,
                width = 16,
                height = 16,
                tiles = tiles,
            };                
            level8.fishTypes.Add(FishType.SmallRainbow, 1);
            level8.enemyTypes.Add(EnemyType.Robotrap, 1);
            level8.enemyTypes.Add(EnemyType.Cyberchomp, 1);

            levels.Add(level8);


            StartGame();
        }

        protected override void Reset() {
            base.Reset();
        }

        /// <summary>
        /// Ticks between one-pixel steps for a free-swimming fish. At 6, green needs about 169
        /// steps × 6 = 1014 ticks to cross from spawn to escape, while red at 2 needs about 338.
        /// CreateFish looks the type up here, so every type it builds needs an entry.
        /// </summary>
        Dictionary<FishType, int> fishMoveIntervals = new Dictionary<FishType, int>() {
                { FishType.SmallGreen, 6 },
                { FishType.SmallYellow, 4 },
                { FishType.SmallRed, 2 },
                { FishType.SmallAngler, 2 },
                { FishType.SmallClown, 2 },
                { FishType.SmallRainbow, 2 },
            };

        /// <summary>
        /// Score added by UpdateHookedFish when a hooked fish is pulled above MAP_EDGE_TOP. A type
        /// missing from this table would throw at the moment it is caught.
        /// </summary>
        Dictionary<FishType, int> fishPoints = new Dictionary<FishType, int>() {
                { FishType.SmallGreen, 50 },
                { FishType.SmallYellow, 100 },
                { FishType.SmallRed, 250 },
                { FishType.SmallAngler, 2000 },
                { FishType.SmallClown, 1000 },
                { FishType.SmallRainbow, 5000 },
            };

        #region Enemies

        /// <summary>
        /// Enemy animationFrame wraps at 32, and Draw divides it by animationPeriod 8, which gives
        /// states 0..3. The Robotrap and Cyberchomp switches cover only those four states, so the
        /// interval must stay four times the period or Draw throws.
        /// </summary>
        private const int ENEMY_ANIMATION_INTERVAL = 32;
        private const int ENEMY_ANIMATION_PERIOD = 8;
        /// <summary>
        /// A bubbled enemy moves one pixel only on ticks where frame is a multiple of 5.
        /// </summary>
        private const int ENEMY_BUBBLE_MOVE_INTERVAL = 5;

        private const int S_ROBOTRAP_IDLE_1 = 52;
        private const int S_ROBOTRAP_IDLE_2 = 54;
        private const int S_ROBOTRAP_GRAB = 68;

        private const int S_CYBERCHOMP_BASE = 56;
        private const int S_CYBERCHOMP_JAW_1 = 70;
        private const int S_CYBERCHOMP_JAW_2 = 71;
        #endregion

        /// <summary>
        /// Selects which Update and Draw pair runs. Change it through SetGameState so that frame
        /// restarts at 0 for the new state's timers.
        /// </summary>
        GameState gameState;

        #region Visual Elements
        #region Bubbles

        private const int S_BUBBLE_BIG = 62;
        private const int S_BUBBLE_TINY = 60;
        private const int S_BUBBLE_SMALL = 61;
        private const int S_BUBBLE_MID = 77;
        #endregion

        #region Mine
        private const int S_MINE_BIG = 58;
        private const int S_MINE_SMALL = 76;
        #endregion

        #endregion
        #region Gameplay

        /// <summary>
        /// These flags are recomputed from frame at the start of every Update. They therefore mark
        /// ticks since the last state change, not absolute time.
        /// </summary>
        bool each4Frame;
        bool each8Frame;

        int frame15;
        int frame30;        
        /// <summary>
        /// Set by UpdateSeaweed, which UpdateGame calls after the hook has already moved. Hook
        /// movement therefore reads the value from the previous tick.
        /// </summary>
        bool isInKelp;

        /// <summary>
        /// At most one fish rides the hook. UpdateTryHookFish runs only while this is null;
        /// EnemyGrabFish clears it on a steal, and UpdateHookedFish clears it on a catch.
        /// </summary>
        Fish hookedFish;

        #region Map

        private const int MAX_WATER_SURFACE_X_SHIFT = 8;
        /// <summary>
        /// Horizontal shift of the water-surface row in pixels. UpdateWaterSurface bounces it
        /// between -8 and 8.
        /// </summary>
        int waterSurfaceX;
        int waterSurfaceDir;


        private const int CLOUD_X_MAX = 24;
        private const int CLOUD_Y = 0;

        private const int S_SEAWEED_BASE = 34;
        private const int S_SEAWEED_STALK_1 = 35;
        private const int S_SEAWEED_STALK_2 = 36;
        private const int S_SEAWEED_TOP = 37;
        
        List<Cloud> clouds;

        List<Seaweed> seaweeds;

        List<Bubble> bubbles = new List<Bubble>();
        /// <summary>
        /// Bubbles are collected here during UpdateBubbles and taken out of bubbles after its loop
        /// ends, because a List cannot change while foreach walks it.
        /// </summary>
        HashSet<Bubble> removeBubbles = new HashSet<Bubble>();
        List<Mine> mines = new List<Mine>();

        readonly List<Fish> fishes = new List<Fish>();
        /// <summary>
        /// Filled by UpdateFishes for fish that swim off an edge, and by UpdateEnemies for fish
        /// carried away. Only UpdateFishes drains it, so fish added by UpdateEnemies are counted on
        /// the next tick's UpdateFishes.
        /// </summary>
        readonly List<Fish> escapedFishes = new List<Fish>();
        readonly List<Enemy> enemies = new List<Enemy>();
        readonly List<Enemy> removeEnemies = new List<Enemy>();

        /// <summary>
        /// Ticks between one-pixel steps while an enemy wanders without a target. The grabbed
        /// intervals apply both while an enemy chases a target and while it carries a fish.
        /// </summary>
        readonly Dictionary<EnemyType, int> enemyIdleMoveIntervals = new Dictionary<EnemyType, int>() {
            { EnemyType.Robotrap, 4 },
            { EnemyType.Cyberchomp, 2 },
        };
        readonly Dictionary<EnemyType, int> enemyGrabbedMoveIntervals = new Dictionary<EnemyType, int>() {
            { EnemyType.Robotrap, 1 },
            { EnemyType.Cyberchomp, 1 },
        };
        #endregion

        #region Level

        List<LevelInfo> levels;

        int currentLevelNumber;

        LevelInfo currentLevel;

        private const int SURFACE_HEIGHT = 16;
        private const int MAP_PADDING = 4;
        private const int MAP_EDGE_LEFT = 0;
        /// <summary>
        /// Rightmost pixel used to bound the hook, mines and enemies. StartLevel sets it to the
        /// level width in pixels minus one tile, which is 120 for a 16-tile level.
        /// </summary>
        int mapEdgeRight = 120;
        private const int MAP_EDGE_TOP = 12;
        private const int MAP_EDGE_BOTTOM = 112;

        /// <summary>
        /// A fish past these x values counts as escaped. StartLevel sets the maximum to the level's
        /// pixel width plus 24, which is 152 for 16 tiles.
        /// </summary>
        int fishOffscreenMinX = -24;
        int fishOffscreenMaxX = 150;

        #endregion

        #region Cursor, Hook

        /// <summary>
        /// Screen-pixel position of the aiming cursor. UpdateCursor recomputes it each call by
        /// scaling input.cursor by the resolution.
        /// </summary>
        Vector2Int cursorPosition = new Vector2Int();
        Vector2Int hookPosition = new Vector2Int();

        /// <summary>
        /// Horizontal lean of the fishing line in pixels, kept within -4..4. It grows while the
        /// stick is pushed and decays when the stick is released; the steps are in UpdateGame.
        /// </summary>
        int xMoveAccumulator;
        private const int MAX_X_MOVE_ACCUMULATION = 4;
        int hookVerticalMoveDir;
        bool hookFaceFlipX;
        private const int HOOK_HURT_DURATION = 10;
        /// <summary>
        /// HurtHook sets this to 10, and DrawGame counts it down, showing the hit face while it is
        /// positive.
        /// </summary>
        int hookHurtCounter;

        int shootEffectCounter;
        int shootReloadCounter;
        #endregion

        #region Hooked Fish

        /// <summary>
        /// Extra pixels added to the hook's drawn y, indexed by hookedFishAnimationCounter.
        /// HookFish starts the counter at 2, and UpdateGame lowers it on 4-tick boundaries, giving
        /// offsets 1, 2, then 1. At rest the counter is 0, so the hook keeps a 1-pixel offset.
        /// </summary>
        int[] HOOKED_FISH_ANIMATION_OFFSETS = {
            1, 2, 1
        };
        int hookedFishAnimationCounter;
        #endregion
        #region Score
        int score;
        int localHighScore;
        /// <summary>
        /// Fish caught and fish lost in the current level. StartLevel and CompleteLevel zero both,
        /// and UpdateGame compares them with collectTarget and MAX_ESCAPE_COUNT.
        /// </summary>
        int collectCount;
        int escapeCount;

        #endregion

        #region Hazards

        /// <summary>
        /// Latched by UpdateMines and read at the end of UpdateGame. Only StartLevel clears it.
        /// </summary>
        bool collidedWithMine;

        #endregion

        #region Colliders

        /// <summary>
        /// The hook's hit box is 8×8, centred on hookPosition. It is tested against fish, mines and
        /// seaweed.
        /// </summary>
        private const int HOOK_COLLIDER_WIDTH = 8;
        private const int HOOK_COLLIDER_HEIGHT = 8;
        #endregion
        #endregion
        #region Lifecycle Events
        /// <summary>
        /// Sets the state directly rather than through SetGameState, so frame is not reset here. It
        /// also builds level 1's clouds, seaweed and tile map so that Title and HighScores have a
        /// background before any level starts.
        /// </summary>
        protected override void OnStartGame() {
            gameState = GameState.Bootup;
            SetupMapVisuals(levels[0]);
        }

        protected override void OnStopGame() {
        }

        #endregion

        #region Update
        private const int BUBBLE_LIFETIME_IN_SECONDS = 4;
        private const float BUBBLE_RAISE_SPEED = 6;
        /// <summary>
        /// Per-tick entry point. It derives the frame-phase flags, then runs the update for the
        /// current state; each state's update moves on by calling SetGameState when its timer or
        /// input allows.
        /// </summary>
        protected override void Update() {
            each4Frame = frame % 4 == 0;
            each8Frame = frame % 8 == 0;

            frame15 = frame % 15;
            frame30 = frame % 30;
            switch (gameState) {
                case GameState.Bootup:
                    UpdateBootup();
                    break;
                case GameState.Title:
                    UpdateTitle();
                    break;
                case GameState.EnteringGame:
                    UpdateEnteringGame();
                    break;
                case GameState.NewLevel:
                    UpdateNewLevel();
                    break;
                case GameState.Game:
                    UpdateGame();
                    break;
                case GameState.LevelComplete:
                    UpdateLevelComplete();
                    break;
                case GameState.GameOver:
                    UpdateGameOver();
                    break;
                case GameState.HighScores:
                    UpdateHighScores();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Zeroing frame makes every state's frame &gt; N check count ticks since entry. It also
        /// realigns every frame % interval test, such as spawn timing and seaweed flips.
        /// </summary>
        private void SetGameState(GameState newGameState) {

            frame = 0;
            gameState = newGameState;
        }

        private void UpdateBootup() {
            if (frame > 15) {
                SetGameState(GameState.Title);
            }
        }

        /// <summary>
        /// Title goes to HighScores after 90 ticks unless the primary button starts a game first.
        /// The press also passes through UpdateCursor, which starts the 60-tick reload if it had
        /// run out, so the crosshair shows its reloading sprite during the entry animation.
        /// </summary>
        private void UpdateTitle() {
            UpdateMapAsBackground();
            Music(MUSIC_TITLE);

            UpdateCursor();
            if (input.cursorPrimaryButton) {
                EnterGame();
            }
            // EnterGame has already reset frame to 0 on a press, so this check cannot override a
            // press made on the same tick.
            if(frame > 90) {
                SetGameState(GameState.HighScores);
            }
        }
        /// <summary>
        /// Zeroes the level index and score. Escape and catch counts are reset later, by
        /// StartLevel.
        /// </summary>
        private void EnterGame() {
            currentLevelNumber = 0; score = 0;
            Sfx(SOUND_MAKE_BUBBLE);


            SetGameState(GameState.EnteringGame);
        }

        private const int ENTERGAME_ANIMATION_DURATION = 45;
        /// <summary>
        /// Runs while DrawEnteringGame eases the camera from the title offset to 0 over
        /// ENTERGAME_ANIMATION_DURATION ticks, then builds the first level.
        /// </summary>
        private void UpdateEnteringGame() {
            UpdateMapAsBackground();

            Music(MUSIC_TITLE);

            UpdateCursor();

            if(frame > ENTERGAME_ANIMATION_DURATION) {
                GoToNewLevel();
            }
        }

        /// <summary>
        /// Shared by game start and level completion. currentLevelNumber is the 0-based index,
        /// already advanced by CompleteLevel, so running past the last of the eight levels ends the
        /// game as a win.
        /// </summary>
        private void GoToNewLevel() {
            if (currentLevelNumber >= levels.Count) {
                TriggerGameOver(true);
                return;
            }

            Track("levelUp", new Dictionary<string, object>() {
                {"gameLevel", currentLevelNumber + 1 }
            });

            // The inherited level field is 1-based: one more than the list index.
            level = currentLevelNumber + 1;

            StartLevel(currentLevelNumber);

            SetGameState(GameState.NewLevel);
        }

        /// <summary>
        /// Shows the level banner for 60 ticks. StartLevel has already built the level, but only
        /// the background animates here; fish and enemies stay frozen.
        /// </summary>
        private void UpdateNewLevel() {
            UpdateMapAsBackground();
            Music(MUSIC_GAME);

            if (frame > 60) {
                SetGameState(GameState.Game);
            }
        }

        /// <summary>
        /// The order of steps matters. Hook movement and hazards run before hooking, and fish
        /// positions are updated before enemies read them. An enemy grab can clear hookedFish
        /// before UpdateHookedFish checks it. The win check comes before the loss check, so a last
        /// catch on the same tick as a mine hit still completes the level.
        /// </summary>
        private void UpdateGame() {
            Music(MUSIC_GAME);

            UpdateWaterSurface();

            #region Spawn Fish & Enemy

            // frame is 0 on the first Game tick, so a spawn happens at once if the cap allows. The
            // interval is used as a modulo divisor and must be nonzero.
            if (frame % currentLevel.fishSpawnInterval == 0 && fishes.Count < currentLevel.maxFishCount) {
                SpawnRandomFish();
            }

            // The count test comes second in the condition. With maxEnemyCount 0 it is always
            // false, which keeps level 1's null enemyTypes from ever being read.
            if(frame % currentLevel.enemySpawnInterval == 0 && enemies.Count < currentLevel.maxEnemyCount) {
                SpawnRandomEnemy();
            }
            #endregion                      

            #region Move Player

            // UpdateCursor returns true only on the tick a shot fires. The bubble starts at the
            // cursor, not at the hook.
            if (UpdateCursor()) {
                ShootBubble(cursorPosition.x, cursorPosition.y);
                Sfx(SOUND_MAKE_BUBBLE);
            }

            
            // While in kelp the hook is hurt every tick, which keeps the hit face on, and it can
            // only rise. Sideways and downward input are ignored until the hook box leaves the
            // seaweed box.
            if (isInKelp) {
                HurtHook();

                if (input.joystick.y > 0.5f) {
                    hookPosition.y -= Mathf.RoundToInt(input.joystick.y * HOOK_MOVESPEED);
                    hookPosition.y = Mathf.Clamp(hookPosition.y, MAP_EDGE_TOP, MAP_EDGE_BOTTOM);
                }
            }
            else {

                // Screen y grows downward, so a positive stick y is subtracted to move the hook
                // up.
                hookPosition.y -= Mathf.RoundToInt(input.joystick.y * HOOK_MOVESPEED);
                hookPosition.y = Mathf.Clamp(hookPosition.y, MAP_EDGE_TOP, MAP_EDGE_BOTTOM);

                hookPosition.x += Mathf.RoundToInt(input.joystick.x * HOOK_MOVESPEED);
                // On a 16-tile level this clamps x to 4..124. The lines above clamp y to 12..112.
                hookPosition.x = Mathf.Clamp(hookPosition.x, MAP_EDGE_LEFT + MAP_PADDING, mapEdgeRight + MAP_PADDING);
            }

            // hookVerticalMoveDir keeps the last clear vertical direction and defaults to up (-1).
            // DrawGame shows the up face for -1 and the down face for anything else.
            if(hookVerticalMoveDir == 0) {
                hookVerticalMoveDir = -1;
            }

            if (input.joystick.y > 0.5f) {
                hookVerticalMoveDir = -1;
            }
            else if (input.joystick.y < -0.5f) {
                hookVerticalMoveDir = 1;
            }

            int joystickXDir = 0;

            // hookFaceFlipX is set true only while pushing right and false only while pushing
            // left. It keeps its value while the stick is centred.
            if (input.joystick.x > 0.5f) {
                joystickXDir = 1;
                hookFaceFlipX = true;
            }
            else if (input.joystick.x < -0.5f) {
                joystickXDir = -1;
                hookFaceFlipX = false;
            }

            #region HookXAnimation
            // Pushing changes the line's lean by one pixel every 4th tick, and releasing relaxes
            // it by one pixel every 8th tick. Holding right from 0 reaches the clamp of 4 in about
            // 16 ticks, and letting go returns it to 0 in about 32.
            if (joystickXDir != 0) {                
                if (each4Frame) {
                    xMoveAccumulator += joystickXDir;
                }
            }
            else {
                if (each8Frame) {
                    if (xMoveAccumulator < 0) {
                        xMoveAccumulator += 1;
                    }
                    else if (xMoveAccumulator > 0) {
                        xMoveAccumulator -= 1;
                    }
                }
            }

            xMoveAccumulator = Mathf.Clamp(xMoveAccumulator, -MAX_X_MOVE_ACCUMULATION, MAX_X_MOVE_ACCUMULATION);
            #endregion


            #endregion

            #region Hazards
            UpdateBubbles();
            UpdateMines();
            #endregion

            #region Fish

            // Only one fish can ride the hook, so no fish is tested while one is held.
            if (hookedFish == null) {
                UpdateTryHookFish();
            }
            UpdateFishes();

            #endregion

            #region Enemies

            UpdateEnemies();

            #endregion

            #region Hooked Fish

            if (hookedFish != null) {
                UpdateHookedFish();
            }

            #endregion

            #region Map
            UpdateClouds();
            UpdateSeaweed();
            #endregion


            #region Hooked Fish Animation

            // Steps the hook's dip animation toward index 0, one step every 4th tick, and stops
            // there.
            if (hookedFishAnimationCounter > 0) {
                if (each4Frame) {
                    hookedFishAnimationCounter--;
                }
            }

            #endregion

            #region End Game
            // Finishing a level takes priority over losing. Ten escapes or any mine contact during
            // the tick ends the run.
            if (collectCount >= currentLevel.collectTarget) {
                CompleteLevel();
            }
            else if (escapeCount >= MAX_ESCAPE_COUNT || collidedWithMine) {
                TriggerGameOver(false);
            }
            #endregion
        }

        /// <summary>
        /// Used both for a loss and for finishing all levels. The best score is kept only in
        /// localHighScore for this session, and the GameOver screen reads the same either way.
        /// </summary>
        private void TriggerGameOver(bool didWin) {
            Track(didWin ? "win" : "lose");

            localHighScore = Mathf.Max(localHighScore, score);

            SetGameState(GameState.GameOver);
            Sfx(SOUND_GAME_OVER);
        }

        /// <summary>
        /// Cursor input is treated as a fraction of the screen: 0.5 on a 128-pixel axis maps to
        /// pixel 64. A shot needs the button down and the reload counter at 0 or below. Both
        /// counters are then decremented in the same call, so right after a shot the reload reads
        /// 59 and the effect 3.
        /// </summary>
        private bool UpdateCursor() {
            bool didShoot = false;
            cursorPosition.x = Mathf.RoundToInt(input.cursor.x * gameContent.resolutionWidth);
            cursorPosition.y = Mathf.RoundToInt(input.cursor.y * gameContent.resolutionHeight);

            // Holding the button fires again as soon as the reload runs out; no release is needed
            // between shots.
            if (input.cursorPrimaryButton && shootReloadCounter <= 0) {
                shootEffectCounter = SHOOT_DURATION;
                shootReloadCounter = SHOOT_RELOAD_DURATION;
                didShoot = true;
            }

            if (shootReloadCounter > 0) {
                shootReloadCounter--;
            }

            if (shootEffectCounter > 0) {
                shootEffectCounter--;
            }

            return didShoot;
        }

        /// <summary>
        /// Moves one pixel every 4th tick and reverses on reaching ±8. From 0 it reaches 8 in 32
        /// ticks, and a full sweep from 8 to -8 and back takes 128 ticks.
        /// </summary>
        private void UpdateWaterSurface() {
            if (each4Frame) {
                waterSurfaceX += waterSurfaceDir;

                if (Mathf.Abs(waterSurfaceX) >= MAX_WATER_SURFACE_X_SHIFT) {
                    waterSurfaceDir = -waterSurfaceDir;
                }
            }
        }

        /// <summary>
        /// Animates the backdrop on screens outside play. UpdateSeaweed also recomputes isInKelp
        /// here, from wherever the hook was last placed.
        /// </summary>
        private void UpdateMapAsBackground() {
            UpdateWaterSurface();
            UpdateClouds();
            UpdateSeaweed();
        }

        /// <summary>
        /// Advances the index here; GoToNewLevel reads it after 30 LevelComplete ticks.
        /// </summary>
        private void CompleteLevel() {
            collectCount = 0;
            escapeCount = 0;
            currentLevelNumber++;

            SetGameState(GameState.LevelComplete);
        }

        private void UpdateLevelComplete() {
            Music(MUSIC_GAME);            
            if (frame > 30) {
                GoToNewLevel();
            }
        }

        private void UpdateGameOver() {
            if (frame > 60) {
                SetGameState(GameState.HighScores);
            }
        }

        private void UpdateHighScores() {
            Music(MUSIC_TITLE);
            if (frame > 60) {
                SetGameState(GameState.Title);
            }

            UpdateCursor();
            if (input.cursorPrimaryButton) {
                EnterGame();
            }
        }

        /// <summary>
        /// Tests fish in list order and hooks the first ungrabbed one whose box overlaps the hook
        /// box. The hook box starts 4 px up and left of hookPosition, while a fish box starts at
        /// the fish's own x and y.
        /// </summary>
        private void UpdateTryHookFish() {
            foreach (var f in fishes) {
                if (!f.isGrabbed && BoxOverlap(hookPosition.x - HALF_TILE_WIDTH, hookPosition.y - HALF_TILE_HEIGHT, HOOK_COLLIDER_WIDTH, HOOK_COLLIDER_HEIGHT, f.x, f.y, TILE_WIDTH, TILE_HEIGHT)) {
                    HookFish(f);
                    return;
                }
            }
        }

        /// <summary>
        /// Starts the dip animation at the last index of HOOKED_FISH_ANIMATION_OFFSETS.
        /// </summary>
        private void HookFish(Fish fish) {
            fish.isHooked = true;
            hookedFish = fish;
            hookedFishAnimationCounter = HOOKED_FISH_ANIMATION_OFFSETS.Length - 1;
            Sfx(SOUND_FISH_HOOKED);
        }

        /// <summary>
        /// Bubble velocity is in pixels per second: -6 means 0.2 px per tick, so a bubble climbs
        /// about 24 px over its 4-second life. It starts Big, at 16×16, centred on the cursor.
        /// </summary>
        private void ShootBubble(int x, int y) {
            Bubble b = new Bubble {
                fx = x,
                fy = y,
                dx = 0,
                dy = -BUBBLE_RAISE_SPEED,
                width = 16,
                height = 16,
                lifetime = BUBBLE_LIFETIME_IN_SECONDS,
                totalLifetime = BUBBLE_LIFETIME_IN_SECONDS,
                size = BubbleSize.Big
            };

            bubbles.Add(b);
        }

        private const int BUBBLE_CAPTURE_ENEMY_LIFETIME = 150;
        /// <summary>
        /// Each tick moves, rounds and resizes every bubble before testing it against enemies, so
        /// the hit box matches the drawn size. A bubble keeps testing after a hit and can catch
        /// every unbubbled enemy it overlaps in one tick. Removal waits until the loop has
        /// finished.
        /// </summary>
        private void UpdateBubbles() {
            foreach (var b in bubbles) {                
                b.UpdatePosition();
                b.ApplyPosition();
                b.UpdateSize();

                foreach(var e in enemies) {
                    if(!e.isBubbled 
                        && BoxOverlap(b.x - b.width / 2, b.y - b.height / 2, b.width, b.height, 
                            e.x - e.grabWidth / 2, e.y - e.grabHeight / 2, e.grabWidth, e.grabHeight)) {
                        // A capture frees any fish the enemy was carrying by clearing its
                        // isGrabbed, so UpdateFishes lets that fish swim again.
                        e.isBubbled = true;
                        e.bubbleLifetime = BUBBLE_CAPTURE_ENEMY_LIFETIME;
                        removeBubbles.Add(b);

                        if (e.hasGrabbedTarget) {
                            e.hasGrabbedTarget = false;

                            if (e.target != null) {
                                e.target.isGrabbed = false;
                                e.target = null;
                            }
                        }
                    }
                }

                // Bubbles are removed on lifetime alone; leaving the play area does not remove
                // them.
                b.lifetime -= SECONDS_PER_TICK;

                if(b.lifetime <= 0) {
                    removeBubbles.Add(b);
                }
            }

            foreach(var b in removeBubbles) {
                bubbles.Remove(b);
            }
        }

        /// <summary>
        /// Velocity flips when the float position is already outside 0..mapEdgeRight or 12..112,
        /// and the flip happens before the move, so the mine steps back toward the area. With
        /// mineSpeed 0 a flip changes nothing.
        /// </summary>
        private void UpdateMines() {
            foreach (var m in mines) {
                
                if(m.fx < MAP_EDGE_LEFT || m.fx > mapEdgeRight) {
                    m.dx *= -1;
                }

                if (m.fy < MAP_EDGE_TOP || m.fy > MAP_EDGE_BOTTOM) {
                    m.dy *= -1;
                }

                m.UpdatePosition();
                m.ApplyPosition();

                // Every tick of overlap sets collidedWithMine and plays the explosion sound.
                // UpdateGame ends the run at the end of that same tick.
                if (BoxOverlap(m.x - m.width / 2, m.y - m.height / 2, m.width, m.height,
                            hookPosition.x - HALF_TILE_WIDTH, hookPosition.y - HALF_TILE_HEIGHT, HOOK_COLLIDER_WIDTH, HOOK_COLLIDER_HEIGHT)) {
                    collidedWithMine = true;
                    Sfx(SOUND_MINE_EXPLODE);
                }
            }
        }

        private void DrawMines() {
            foreach(var m in mines) {
                m.Draw(this);
            }
        }

        private void DrawBubbles() {
            foreach (var b in bubbles) {
                b.Draw(this);
            }
        }
        /// <summary>
        /// Uses strict inequalities on half-open boxes, so boxes that only touch at an edge do not
        /// overlap. Example: x1 0, w1 8 against x2 8 gives 0 &lt; 16 true but 0 + 8 &gt; 8 false.
        /// </summary>
        public bool BoxOverlap(int x1, int y1, int w1, int h1, int x2, int y2, int w2, int h2) {
            return (x1 < x2 + w2 && x1 + w1 > x2 && y1 < y2 + h2 && h1 + y1 > y2);
        }
        #endregion

        #region Draw

        /// <summary>
        /// Palette indices passed to Cls, Print, PrintO and Line.
        /// </summary>
        private enum ColorId {
            Black = 0,
            GreyDark = 1,
            GreyLight = 2,
            White = 3,
            Red = 4,
            Orange = 5,
            Yellow = 6,
            Pink1 = 7,
            Pink2 = 8,
            Pink3 = 9,
            GreenBlue = 10,
            GreenLime = 11,
            Blue = 12,
            BlueLight = 13,
            Purple = 14,
            PurpleLight = 15,
            Red_Translucent = 16,
            Black_Translucent = 17,
            Water_Dark = 18,
            Water_Mid = 19,
            Water_Light = 20,
            Sky = 21,
            FishingLine = 22
        }
        protected override void Draw() {
            switch (gameState) {
                case GameState.Bootup:
                    DrawBootup();
                    break;
                case GameState.Title:
                    DrawTitle();
                    break;
                case GameState.EnteringGame:
                    DrawEnteringGame();
                    break;
                case GameState.NewLevel:
                    DrawNewLevel();
                    break;
                case GameState.Game:
                    DrawGame();
                    break;
                case GameState.LevelComplete:
                    DrawLevelComplete();
                    break;
                case GameState.GameOver:
                    DrawGameOver();
                    break;
                case GameState.HighScores:
                    DrawHighScores();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        private void DrawBootup() {
            Cls((int)ColorId.Black);
            Print("REZ\nBOX", 52, 56, (int)ColorId.White, (int)FontId.Hookshot);
        }

        const int TITLE_CAMERA_Y_OFFSET = -90;
        /// <summary>
        /// The game background is drawn with the camera at TITLE_CAMERA_Y_OFFSET. Camera() is then
        /// called with no arguments before the title art, the prompt and the cursor are drawn.
        /// </summary>
        private void DrawTitle() {


            Cls((int)ColorId.Sky);

            Camera(0, TITLE_CAMERA_Y_OFFSET);
            DrawGameAsBackground();
            Camera();

            SSpr(0, gameContent.resolutionHeight / 2 - 16, 0, 64, 128, 16);

            // frame30 runs 0..29, so the prompt shows for 20 ticks out of every 30.
            if (frame30 < 20) {
                PrintCenteredCustomFont("SHOOT TO START", gameContent.resolutionHeight / 2 + 8, (int)ColorId.White);
            }
            DrawCursor();
        }

        /// <summary>
        /// t runs from 0 to 1 across the entry ticks and is squared for an ease-in. At frame 30, t²
        /// is about 0.44, so the camera sits at round(-90 × 0.56) = -50 and the title art has risen
        /// about 27 px of its 60.
        /// </summary>
        private void DrawEnteringGame() {
            Cls((int)ColorId.Sky);
            
            float t = frame / (float)ENTERGAME_ANIMATION_DURATION;
            int cameraY = Mathf.RoundToInt(TITLE_CAMERA_Y_OFFSET * (1 - t * t));
            Camera(0, cameraY);
            DrawGameAsBackground();
            Camera();

            SSpr(0, gameContent.resolutionHeight / 2 - 16 - 60 * t * t, 0, 64, 128, 16);


            DrawCursor();
        }
        
        private void DrawNewLevel() {
            DrawGameAsBackground();
            PrintCenteredCustomFont($"LEVEL {currentLevelNumber + 1}", gameContent.resolutionHeight / 2 - 8, (int)ColorId.White);
            PrintCenteredCustomFont($"CAPTURE {currentLevel.collectTarget} FISH", gameContent.resolutionHeight / 2 + 8, (int)ColorId.White);
        }

        /// <summary>
        /// Centres text by assuming 8 px per character. On a 128-px-wide screen, GAME OVER (9
        /// characters, 72 px) starts at x 28.
        /// </summary>
        private void PrintCenteredCustomFont(string text, int y, int color) {
            Print(text,
                                    Mathf.RoundToInt((gameContent.resolutionWidth - (text.Length * 8)) / 2f), y, color, (int)FontId.Hookshot);
        }

        /// <summary>
        /// Drawing order is the layering: backdrop, then clouds, then water surface, then seaweed
        /// on top.
        /// </summary>
        private void DrawGameAsBackground() {
            FakeMap();
            DrawClouds();
            DrawWaterSurface();
            DrawSeaweed();
        }

        private void FakeMap() {
            SSpr(0, 0, 0, 80, 128, 128);
        }

        /// <summary>
        /// Drawing order is the layering: backdrop, clouds, water, fish, enemies, bubbles, mines,
        /// hook, cursor, then seaweed over everything except the HUD.
        /// </summary>
        private void DrawGame() {
            Camera();
            FakeMap();

            Camera();
            DrawClouds();
            DrawWaterSurface();

            DrawFishes();
            DrawEnemies();
            DrawBubbles();
            DrawMines();

            int hookFace = S_HOOKFACE_DOWN;
            if (hookVerticalMoveDir == -1) {
                hookFace = S_HOOKFACE_UP;
            }
            // The hurt countdown runs here in Draw, so the hit face lasts 10 drawn frames after
            // the last HurtHook call.
            if(hookHurtCounter > 0) {
                hookHurtCounter--;
                hookFace = S_HOOKFACE_HIT;
            }
            

            int x = hookPosition.x;
            int y = hookPosition.y;


            // UpdateGame never lowers the counter below 0, so this index stays within the three
            // offsets.
            if (hookedFishAnimationCounter >= 0) {
                y += HOOKED_FISH_ANIMATION_OFFSETS[hookedFishAnimationCounter];
            }
            // Three stacked 8-px sprites: the attachment at y - 20, the face at y - 12 and the
            // hook at y - 4. The hook sprite's top-left sits 4 px up and left of hookPosition,
            // matching the hook collider.
            Spr(S_HOOKATTACH, x - 4, y - 4 - 16, false, false);
            Spr(hookFace, x - 4, y - 4 - 8, hookFaceFlipX, false);
            Spr(S_HOOK, x - 4, y - 4, false, false);

            // Runs from just above the face at (x, y - 13) to the screen's top edge at y -1. The
            // top end is shifted by -xMoveAccumulator, so pushing right tilts the top to the left,
            // trailing behind the hook.
            Line(x + 4 - 4, y - 9 - 4, x - 4 + 4 - xMoveAccumulator, -1, (int)ColorId.FishingLine);

            DrawCursor();

            DrawSeaweed();
            Camera();
            DrawHud();
        }

        private void DrawCursor() {
            // The crosshair switches to its reloading sprite while UpdateCursor's reload counter
            // is still positive.
            int sprite = shootReloadCounter > 0 ? S_CROSSHAIR_RELOADING : S_CROSSHAIR;
            Spr(sprite, cursorPosition.x - HALF_TILE_WIDTH, cursorPosition.y - HALF_TILE_HEIGHT, false, false);
        }

        private void DrawLevelComplete() {
            DrawGameAsBackground();
            PrintCenteredCustomFont("LEVEL COMPLETE", gameContent.resolutionHeight / 2, (int)ColorId.White);
        }

        private void DrawGameOver() {
            Cls((int)ColorId.Black);
            PrintCenteredCustomFont("GAME OVER", gameContent.resolutionHeight / 2, (int)ColorId.White);
        }

        private void DrawHighScores() {
            Cls((int)ColorId.Sky);

            Camera(0, TITLE_CAMERA_Y_OFFSET);

            DrawGameAsBackground();
            Camera();

            // Equality also holds on a tie, including a score of 0 with no earlier best.
            if (score == localHighScore) {
                PrintCenteredCustomFont("NEW HIGH SCORE", 52, (int)ColorId.White);
            }
            else {
                PrintCenteredCustomFont($"HIGH SCORE:{localHighScore:d4}", 52, (int)ColorId.White);
            }
            PrintCenteredCustomFont($"SCORE: {score:d4}", 68, (int)ColorId.White);
            DrawCursor();


        }


        private void DrawHud() {
            // The D4 format pads the score to at least four digits; longer scores print in full.
            PrintO($"SCORE:{score:D4}", 2, 2, (int)ColorId.White, (int)ColorId.Black, (int)FontId.System);
            PrintO($"LOST:{escapeCount:D2}/{MAX_ESCAPE_COUNT:D2}", gameContent.resolutionWidth - 41, 2, (int)ColorId.White, (int)ColorId.Black, (int)FontId.System);
        }

        private const int MAX_ESCAPE_COUNT = 10;

        /// <summary>
        /// Draws width + 2 tiles starting at column -1, so the row still spans the screen when
        /// waterSurfaceX shifts it by up to 8 px. The + 2 keeps column -1 from giving a negative
        /// remainder while the two sprites alternate.
        /// </summary>
        private void DrawWaterSurface() {
            BatchCollectAndExecuteSpr(S_WATERSURFACE_1);
            BatchCollectAndExecuteSpr(S_WATERSURFACE_2);

            for (int i = -1; i <= currentLevel.width; i++) {
                int sprite = ((i + 2) % 2) == 0 ? S_WATERSURFACE_1 : S_WATERSURFACE_2;
                Spr(sprite, waterSurfaceX + i * TILE_WIDTH, 8);
            }
        }
        #endregion

        /// <summary>
        /// Resets everything tied to a level: the hook goes to screen centre, the counters and
        /// hazards reset, and every entity list is cleared before the initial spawns and the map.
        /// The clearing must come first because SetupMapVisuals appends mines without clearing the
        /// list.
        /// </summary>
        private void StartLevel(int index) {
            Debug.Log($"StartLevel: {index}");

            hookPosition.Set(gameContent.resolutionWidth / 2, gameContent.resolutionHeight / 2);

            currentLevel = levels[index];

            escapeCount = 0;
            collectCount = 0;

            collidedWithMine = false;

            hookedFish = null;

            // For a 16-tile level this gives 128 px of width, a right edge of 120, and fish escape
            // bounds of -24 and 152.
            int levelPixelWidth = currentLevel.width * TILE_WIDTH;
            mapEdgeRight = levelPixelWidth - TILE_WIDTH;


            fishOffscreenMinX = -24;
            fishOffscreenMaxX = levelPixelWidth + 24;

            fishes.Clear();
            escapedFishes.Clear();
            enemies.Clear();
            removeEnemies.Clear();
            bubbles.Clear();
            removeBubbles.Clear();
            mines.Clear();

            for (int i = 0; i < currentLevel.initialFishSpawnCount; i++) {
                SpawnRandomFish();
            }

            for(int i = 0; i < currentLevel.initialEnemySpawnCount; i++) {
                SpawnRandomEnemy();
            }

            SetupMapVisuals(currentLevel);


        }

        /// <summary>
        /// Also sets currentLevel, so it can run before any level has started, as OnStartGame does.
        /// It replaces the clouds and seaweed but only adds to mines, so callers clear mines first.
        /// Tiles are copied into the map last.
        /// </summary>
        private void SetupMapVisuals(LevelInfo levelInfo) {
            currentLevel = levelInfo;
            waterSurfaceDir = 1;
            waterSurfaceX = 0;
            clouds = new List<Cloud>();

            AddCloud(false);
            AddCloud(false);
            AddCloud(true);


            seaweeds = new List<Seaweed>();

            // kelpCount 1 gives the plant at x 16, 2 adds the one at x 112, and 3 or more adds the
            // taller plant at x 24. Counts above 3 add nothing further.
            if(levelInfo.kelpCount > 0) {
                AddSeaweed(16, 120, 5);
            }
            if (levelInfo.kelpCount > 2) {
                AddSeaweed(24, 120, 7);
            }
            if (levelInfo.kelpCount > 1) {
                AddSeaweed(112, 120, 5);
            }

            // Each axis gets +mineSpeed or -mineSpeed at random. Mathf.Sign returns 1 for 0, so
            // the factor is never 0.
            if(levelInfo.mineCount > 0) {
                var mine = new Mine {
                    fx = 96,
                    fy = 64,
                    dx = levelInfo.mineSpeed * Mathf.Sign(UnityEngine.Random.value - 0.5f),
                    dy = levelInfo.mineSpeed * Mathf.Sign(UnityEngine.Random.value - 0.5f),
                    width = 8,
                    height = 8,
                    size = MineSize.Small
                };

                mines.Add(mine);

            }

            if(levelInfo.mineCount > 1) {
                var mine = new Mine {
                    fx = 32,
                    fy = 88,
                    dx = levelInfo.mineSpeed * Mathf.Sign(UnityEngine.Random.value - 0.5f),
                    dy = levelInfo.mineSpeed * Mathf.Sign(UnityEngine.Random.value - 0.5f),
                    width = 16,
                    height = 16,
                    size = MineSize.Big
                };

                mines.Add(mine);
            }

            // Row-major copy: cell (ix, iy) takes tiles[iy * width + ix], so a 16×16 level reads
            // indices 0..255.
            for (int iy = 0; iy < levelInfo.height; iy++) {
                for (int ix = 0; ix < levelInfo.width; ix++) {
                    int index = iy * levelInfo.width + ix;
                    MSet(ix, iy, levelInfo.tiles[index]);
                }
            }
        }

        private void SpawnRandomFish() {
            FishType fishType = currentLevel.fishTypes.GetRandom();

            bool fromRightSide = UnityEngine.Random.value > .5f;
            // On a 16-tile map a fish enters at x 144 heading left, or at x -16 heading right. It
            // escapes after passing -24 or 152, so a fish from either side crosses 168 px.
            int x = fromRightSide ? (currentLevel.width + 2) * TILE_WIDTH : -2 * TILE_WIDTH;
            // Integer Random.Range excludes its maximum, so on a 16-tile level y falls in 32..111.
            int y = UnityEngine.Random.Range(4 * TILE_HEIGHT, (currentLevel.height - 2) * TILE_HEIGHT);
            int xMoveDir = fromRightSide ? -1 : 1;

            var fish = CreateFish(fishType);

            fish.x = x;
            fish.baseY = y;
            fish.y = fish.baseY;
            fish.xMoveDir = xMoveDir;
            fishes.Add(fish);
        }

        private void SpawnRandomEnemy() {
            EnemyType enemyType = currentLevel.enemyTypes.GetRandom();

            bool fromRightSide = UnityEngine.Random.value > .5f;
            int x = fromRightSide ? (currentLevel.width + 2) * TILE_WIDTH : -2 * TILE_WIDTH;
            // Enemies enter at the same x positions as fish but lower, with y in 48..111 and a
            // random vertical heading.
            int y = UnityEngine.Random.Range(6 * TILE_HEIGHT, (currentLevel.height - 2) * TILE_HEIGHT);
            int xMoveDir = fromRightSide ? -1 : 1;
            int yMoveDir = UnityEngine.Random.value > .5f ? -1 : 1;

            var enemy = CreateEnemy(enemyType);

            enemy.x = x;
            enemy.y = y;
            enemy.xMoveDir = xMoveDir;
            enemy.yMoveDir = yMoveDir;
            enemies.Add(enemy);
        }

        /// <summary>
        /// On a 16-tile level the starting x is random in -24..151. Each cloud steps one pixel left
        /// every 10 to 19 ticks, chosen per cloud.
        /// </summary>
        private void AddCloud(bool is3Wide) {
            clouds.Add(new Cloud {
                x = UnityEngine.Random.Range(-3 * TILE_WIDTH, (currentLevel.width) * TILE_WIDTH + CLOUD_X_MAX),
                moveInterval= UnityEngine.Random.Range(10, 20),
                is3Wide = is3Wide
            });
        }

        /// <summary>
        /// A cloud that passes x -24 wraps to 24 px beyond the right edge of the screen, so each
        /// cloud keeps cycling at its own speed.
        /// </summary>
        private void UpdateClouds() {
            foreach (var c in clouds) {
                
                if (frame % c.moveInterval == 0) {
                    c.x--;
                    if (c.x < -24) {
                        c.x = gameContent.resolutionWidth + 24;
                    }
                }
            }
        }

        private void DrawClouds() {
            foreach (var c in clouds) {
                int sprite = c.is3Wide ? S_CLOUD_3_WIDE : S_CLOUD_SINGLE;
                int width = c.is3Wide ? 3 : 1;
                Spr(sprite, c.x, CLOUD_Y, width, 1);
            }
        }

        private void AddSeaweed(int x, int y, int height) {
            seaweeds.Add(new Seaweed {
                x = x,
                y = y,
                height = height
            });
        }

        /// <summary>
        /// Each plant flips every 60 ticks, with a phase set by its x. The plant at x 16 flips at
        /// frames 16, 76 and 136; the one at x 112 flips at 52 and 112. isInKelp is recomputed from
        /// false on every call.
        /// </summary>
        private void UpdateSeaweed() {

            isInKelp = false;
            foreach (var s in seaweeds) {
                if ((frame - s.x + SEAWEED_FLIP_INTERVAL) % SEAWEED_FLIP_INTERVAL == 0) {
                    s.flip = !s.flip;
                }

                // The kelp box is one tile wide and spans the plant's height upward from its base
                // row. The plant at x 16 with height 5 covers x 16..23 and y 88..127. Once any
                // plant hits, later plants are only flipped, not tested.
                if (!isInKelp) {
                    isInKelp = BoxOverlap(s.x, s.y - (s.height - 1) * TILE_HEIGHT, TILE_WIDTH, s.height * TILE_HEIGHT, 
                        hookPosition.x - HALF_TILE_WIDTH, hookPosition.y - HALF_TILE_HEIGHT, HOOK_COLLIDER_WIDTH, HOOK_COLLIDER_HEIGHT);
                }
            }

        }

        /// <summary>
        /// Stacks tiles upward from s.y and mirrors the whole stack when s.flip is set.
        /// </summary>
        private void DrawSeaweed() {
            BatchCollectAndExecuteSpr(S_SEAWEED_BASE);
            BatchCollectAndExecuteSpr(S_SEAWEED_STALK_1);
            BatchCollectAndExecuteSpr(S_SEAWEED_STALK_2);
            BatchCollectAndExecuteSpr(S_SEAWEED_TOP);
            foreach (var s in seaweeds) {
                for (int iy = 0; iy < s.height; iy++) {
                    int y = s.y - iy * TILE_HEIGHT;
                    int sprite = GetSeaweedSpriteId(iy, s.height);
                    Spr(sprite, s.x, y, s.flip, false);
                }
            }
        }

        /// <summary>
        /// A height of 5 gives base, stalk 2, stalk 1, stalk 2, top from the bottom up. A height of
        /// 1 returns only the base, because iy 0 is tested first.
        /// </summary>
        private int GetSeaweedSpriteId(int iy, int height) {
            if (iy == 0) {
                return S_SEAWEED_BASE;
            }
            else if (iy == height - 1) {
                return S_SEAWEED_TOP;
            }
            else {
                return iy % 2 == 0 ? S_SEAWEED_STALK_1 : S_SEAWEED_STALK_2;
            }
        }

        /// <summary>
        /// Callback through which the nested entity classes reach Spr with a tile width, tile
        /// height and flips.
        /// </summary>
        public void DrawSprite(int sprite, int x, int y, int width, int height, bool flipX, bool flipY) {
            Spr(sprite, x, y, width, height, flipX, flipY);
        }

        /// <summary>
        /// Bob step is ((animationOffset + frame) % 120) / 30. With offset 50 at frame 45 the sum
        /// is 95, giving step 3 and yOffset 0. The bob is written to y first; the hooked and
        /// grabbed branches then overwrite y with their attachment positions.
        /// </summary>
        private void UpdateFishes() {
            foreach (var f in fishes) {
                f.UpdateAnimation(frame, FISH_ANIMATION_INTERVAL);
                int yOffsetState = Mathf.FloorToInt((f.animationOffset + frame) % FISH_Y_OFFSET_INTERVAL / (float) FISH_Y_OFFSET_PERIOD);
                switch (yOffsetState) {
                    case 0:
                        f.yOffset = -1;
                        break;
                    case 1:
                        f.yOffset = 0;
                        break;
                    case 2:
                        f.yOffset = 1;
                        break;
                    default:
                        f.yOffset = 0;
                        break;
                }

                f.y = f.baseY + f.yOffset;

                // Free fish step one pixel every xMoveInterval ticks and are queued as escaped
                // once past the offscreen bounds. Removal waits until after the loop.
                if(!f.isHooked && !f.isGrabbed) {
                    if (frame % f.xMoveInterval == 0) {
                        f.x += f.xMoveDir;

                        if (f.xMoveDir == -1 && f.x < fishOffscreenMinX) {
                            escapedFishes.Add(f);
                        } else if (f.xMoveDir == 1 && f.x > fishOffscreenMaxX) {
                            escapedFishes.Add(f);
                        }
                    }
                } else if (f.isHooked) {
                    // A hooked fish sits 8 px left of and 6 px above hookPosition. baseY follows
                    // it, and xMoveDir 1 makes SmallFish.Draw flip the sprite.
                    f.x = hookPosition.x - HALF_TILE_WIDTH - HALF_TILE_WIDTH;
                    f.y = hookPosition.y - (TILE_HEIGHT / 4) - (HALF_TILE_HEIGHT);
                    f.baseY = f.y;
                    f.xMoveDir = 1;                    
                }
                else if (f.isGrabbed) {
                    if(f.grabber == null) {
                        f.isGrabbed = false;
                    } else {
                        // A grabbed fish's top-left is placed 4 px inside the grabber's grab box
                        // corner. It faces left only while the grabber's xMoveDir is -1.
                        f.x = f.grabber.x - f.grabber.grabWidth / 2 + HALF_TILE_WIDTH;
                        f.y = f.grabber.y - f.grabber.grabHeight / 2 + HALF_TILE_HEIGHT;
                        f.xMoveDir = f.grabber.xMoveDir == -1 ? -1 : 1;
                        f.baseY = f.y;
                    }
                }                                
            }

            // All escapes in a tick add to escapeCount, but they hurt the hook once and play one
            // sound. Those escapes include swimming off and fish carried off during the previous
            // tick's UpdateEnemies.
            if(escapedFishes.Count > 0) {
                foreach(var f in escapedFishes) {
                    fishes.Remove(f);
                    f.isRemoved = true;
                    escapeCount++;
                }
                HurtHook();

                Sfx(SOUND_FISH_ESCAPE);
            }

            escapedFishes.Clear();
        }

        private void HurtHook() {
            hookHurtCounter = HOOK_HURT_DURATION;
        }

        /// <summary>
        /// Each enemy is in one of four modes, checked in order. Bubbled: it drifts up. Searching:
        /// it has no live target, so it picks the first fish in its awareness square and wanders.
        /// Chasing: it steps toward the target and grabs on overlap. Carrying: it moves straight up
        /// or down until it leaves with the fish.
        /// </summary>
        private void UpdateEnemies() {
            foreach(var e in enemies) {
                e.UpdateAnimation(frame, ENEMY_ANIMATION_INTERVAL);

                // yMoveDir is reset to -1 at the top of every bubbled tick, before any move, so a
                // bubbled enemy keeps rising. From y 30 it needs 19 steps × 5 = 95 ticks to drop
                // below 12 and be removed, within its 150-tick bubble. From y 60 the bubble
                // expires first.
                if (e.isBubbled) {
                    e.xMoveDir = 0;
                    e.yMoveDir = -1;
                    e.bubbleLifetime--;
                    if(e.bubbleLifetime <= 0) {
                        e.isBubbled = false;
                        e.xMoveDir = UnityEngine.Random.value > 0.5f ? 1 : -1;
                    }

                    if(frame % ENEMY_BUBBLE_MOVE_INTERVAL == 0) {
                        e.x += e.xMoveDir;
                        e.y += e.yMoveDir;
                    }
                }
                else if (e.target == null || e.target.isRemoved) {
                    // The awareness square has side 40 for Robotrap or 50 for Cyberchomp, centred
                    // on the enemy. The chosen target may be the hooked fish, or one another enemy
                    // already holds; the grab test below refuses the latter.
                    foreach(var f in fishes) {
                        if(BoxOverlap(e.x - e.awarenessRange / 2, e.y - e.awarenessRange / 2, e.awarenessRange, e.awarenessRange, f.x, f.y, TILE_WIDTH, TILE_HEIGHT)) {
                            e.target = f;
                            break;
                        }
                    }

                    if(frame % e.idleMoveInterval == 0) {
                        e.x += e.xMoveDir;
                        e.y += e.yMoveDir;
                    }
                }
                else if(!e.hasGrabbedTarget) {
                    // MoveTowardsTargetAxis gives -1, 0 or 1 per axis, so the enemy moves
                    // diagonally until one axis lines up with the target.
                    e.xMoveDir = MoveTowardsTargetAxis(e.x, e.target.x);
                    e.yMoveDir = MoveTowardsTargetAxis(e.y, e.target.y);

                    // Grabbing changes the direction fields, and the move just below uses the new
                    // heading in the same tick.
                    if (e.target != null && !e.target.isRemoved && !e.target.isGrabbed && BoxOverlap(e.x - e.grabWidth / 2, e.y - e.grabHeight / 2, e.grabWidth, e.grabHeight, e.target.x, e.target.y, TILE_WIDTH, TILE_HEIGHT)) {
                        EnemyGrabFish(e, e.target);
                    }                    

                    if (frame % e.grabbedMoveInterval == 0) {
                        e.x += e.xMoveDir;
                        e.y += e.yMoveDir;
                    }
                } else {
                    if (frame % e.grabbedMoveInterval == 0) {
                        e.x += e.xMoveDir;
                        e.y += e.yMoveDir;
                    }
                }

                // Bounds apply only while the enemy is not carrying a fish: x turns at 8 and at
                // mapEdgeRight - 8, and y turns at 24 and 112. A carrying enemy has xMoveDir
                // forced to 0 and no y bound, so it can pass 12 or 112 and release the fish below.
                if(!e.hasGrabbedTarget) {
                    if (e.x < e.grabWidth / 2) {
                        e.xMoveDir = 1;
                    }
                    else if (e.x > mapEdgeRight - e.grabWidth / 2 ) {
                        e.xMoveDir = -1;
                    }

                    if (e.y < 24) {
                        if (e.isBubbled) {
                            e.yMoveDir = 0;
                        } else {
                            e.yMoveDir = 1;
                        }
                    } else if (e.y > MAP_EDGE_BOTTOM) {
                        e.yMoveDir = -1;
                    }
                } else {
                    e.xMoveDir = 0;
                }



                // A bubbled enemy that rises above MAP_EDGE_TOP is removed after the loop.
                // continue skips the carry check for it.
                if (e.isBubbled && e.y < MAP_EDGE_TOP) {
                    removeEnemies.Add(e);
                    continue;
                }

                // Robotrap carries its fish up past y 12, and Cyberchomp carries it down past 112.
                // The fish joins escapedFishes for the next UpdateFishes, and the enemy leaves in
                // a random x direction.
                if (e.hasGrabbedTarget) {
                    if ((e.escapeUp && e.y < MAP_EDGE_TOP) || (!e.escapeUp && e.y > MAP_EDGE_BOTTOM)){
                        escapedFishes.Add(e.target);
                        e.target = null;
                        e.hasGrabbedTarget = false;
                        e.xMoveDir = UnityEngine.Random.value > 0.5f ? 1 : -1;
                    }
                }
            }

            foreach(var e in removeEnemies) {
                enemies.Remove(e);
            }
        }

        private int MoveTowardsTargetAxis(int user, int target) {
            if(user > target) {
                return -1;
            }
            else if(user < target) {
                return 1;
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Stealing a hooked fish clears hookedFish and hurts the hook. The enemy then heads
        /// straight up if escapeUp is set, otherwise straight down.
        /// </summary>
        private void EnemyGrabFish(Enemy enemy, Fish fish) {
            enemy.hasGrabbedTarget = true;

            fish.isGrabbed = true;
            fish.grabber = enemy;

            if(fish.isHooked) {
                fish.isHooked = false;
                hookedFish = null;
                HurtHook();
            }

            enemy.xMoveDir = 0;
            if (enemy.escapeUp) {
                enemy.yMoveDir = -1;
            } else {
                enemy.yMoveDir = 1;
            }
        }

        /// <summary>
        /// A hooked fish sits 6 px above hookPosition, and hook y is clamped to at least 12. The
        /// catch therefore happens once hookPosition.y is 17 or less: 17 - 6 = 11, which is below
        /// 12.
        /// </summary>
        private void UpdateHookedFish() {
            if (hookedFish.y < MAP_EDGE_TOP) {
                score += fishPoints[hookedFish.fishType];
                collectCount++;
                fishes.Remove(hookedFish);
                hookedFish.isRemoved = true;
                hookedFish = null;
                Sfx(SOUND_FISH_CAUGHT);
            }
        }


        const int COLLECT_FISH_Y = 12;

        private void DrawFishes() {
            BatchCollectAndExecuteSpr(S_SMALLFISH_YELLOW);
            BatchCollectAndExecuteSpr(S_SMALLFISH_GREEN);
            BatchCollectAndExecuteSpr(S_SMALLFISH_RED);
            BatchCollectAndExecuteSpr(S_SMALLFISH_CLOWN);
            BatchCollectAndExecuteSpr(S_SMALLFISH_ANGLER);
            BatchCollectAndExecuteSpr(S_SMALLFISH_RAINBOW);


            foreach (var f in fishes) {
                f.Draw(this);
            }
        }

        private void DrawEnemies() {
            foreach(var e in enemies) {
                e.Draw(this);
            }
        }

        #region State
        #region Fish

        /// <summary>
        /// Only the six small types can be built here; MidCow and Eel fall to the default and
        /// throw.
        /// </summary>
        private Fish CreateFish(FishType fishType) {
            Fish fish = null;
            switch (fishType) {
                case FishType.SmallGreen:
                    fish = new SmallFish(S_SMALLFISH_GREEN);
                    break;
                case FishType.SmallYellow:
                    fish = new SmallFish(S_SMALLFISH_YELLOW);
                    break;
                case FishType.SmallRed:
                    fish = new SmallFish(S_SMALLFISH_RED);
                    break;
                case FishType.SmallClown:
                    fish = new SmallFish(S_SMALLFISH_CLOWN);
                    break;
                case FishType.SmallAngler:
                    fish = new SmallFish(S_SMALLFISH_ANGLER);
                    break;
                case FishType.SmallRainbow:
                    fish = new SmallFish(S_SMALLFISH_RAINBOW);
                    break;
                default:
                    throw new NotImplementedException();
            }

            fish.fishType = fishType;
            fish.xMoveInterval = fishMoveIntervals[fishType];
            // The offset is random in 0..119, covering the longer of the bob and animation cycles,
            // so fish spawned on the same tick bob out of step.
            fish.animationOffset = UnityEngine.Random.Range(0, Mathf.Max(FISH_Y_OFFSET_INTERVAL, FISH_ANIMATION_INTERVAL));

            return fish;
        }

        /// <summary>
        /// Robotrap has a 16×8 grab box and carries fish upward; Cyberchomp has a 16×16 box and
        /// carries them down. Both boxes are centred on the enemy's x and y. animationOffset falls
        /// in 0..31.
        /// </summary>
        private Enemy CreateEnemy(EnemyType enemyType) {
            Enemy enemy = null;
            switch (enemyType) {
                case EnemyType.Robotrap:                    
                    enemy = new Robotrap();
                    enemy.awarenessRange = 40;
                    enemy.grabWidth = 16;
                    enemy.grabHeight = 8;
                    enemy.escapeUp = true;
                    break;
                case EnemyType.Cyberchomp:
                    enemy = new Cyberchomp();
                    enemy.awarenessRange = 50;
                    enemy.grabWidth = 16;
                    enemy.grabHeight = 16;
                    enemy.escapeUp = false;
                    break;
                default:
                    throw new NotImplementedException();
            }

            
            enemy.enemyType = enemyType;
            enemy.animationOffset = UnityEngine.Random.Range(0, ENEMY_ANIMATION_INTERVAL);
            enemy.grabbedMoveInterval = enemyGrabbedMoveIntervals[enemyType];
            enemy.idleMoveInterval = enemyIdleMoveIntervals[enemyType];
            
            return enemy;
        }

        enum FishType {
            SmallGreen,
            SmallYellow,
            SmallRed,
            SmallClown,
            SmallAngler,
            SmallRainbow,
            MidCow,
            Eel
        }
        /// <summary>
        /// baseY is the swim line and y the drawn row after bobbing or attachment, with x and y
        /// marking the top-left corner. UpdateTryHookFish skips grabbed fish and EnemyGrabFish
        /// clears isHooked, so a fish is never both. isRemoved lets an enemy drop a target that has
        /// left fishes.
        /// </summary>
        private abstract class Fish {
            public FishType fishType;

            public int x;
            public int baseY;
            public int yOffset;
            public int y;
            public int xMoveDir;
            public int xMoveInterval;

            public bool isHooked;
            public bool isGrabbed;
            public Enemy grabber;

            public int animationOffset;
            public int animationFrame;
            public int animationPeriod;

            public int points;

            public bool isRemoved;

            public abstract void Draw(IDrawSprite drawSprite);

            public virtual void UpdateAnimation(int frame, int animateInterval) {

                // With interval 16, frame 20 and offset 5 give 25 % 16 = 9.
                animationFrame = (frame + animationOffset) % animateInterval; 
            }
        }

        private enum EnemyType {
            Robotrap,
            Cyberchomp
        }

        private class SmallFish : Fish {
            readonly int spriteId;


            public SmallFish(int spriteId) {
                this.spriteId = spriteId;
            }

            /// <summary>
            /// Flips the 1×1 sprite while the fish moves right. x and y are the top-left corner,
            /// which matches the fish collider.
            /// </summary>
            public override void Draw(IDrawSprite drawSprite) {
                bool faceRight = xMoveDir > 0;
                drawSprite.DrawSprite(spriteId, x, y, 1, 1, faceRight, false);
            }
        }

        private class MidFish : Fish {
            readonly int spriteId;

            public MidFish(int spriteId) {
                this.spriteId = spriteId;
            }

            public override void Draw(IDrawSprite drawSprite) {
                bool faceRight = xMoveDir > 0;
                drawSprite.DrawSprite(spriteId, x, y, 2, 1, faceRight, false);
            }
        }

        private class Eel : Fish {
            readonly int spriteId;
            readonly int spriteTail1;
            readonly int spriteTail2;

            public Eel(int spriteId, int spriteTail1, int spriteTail2) {
                this.spriteId = spriteId;
                this.spriteTail1 = spriteTail1;
                this.spriteTail2 = spriteTail2;
            }

            /// <summary>
            /// The tail tile is drawn 8 px behind the head: to its left when moving right, to its
            /// right otherwise.
            /// </summary>
            public override void Draw(IDrawSprite drawSprite) {

                bool faceRight = xMoveDir > 0;
                int spriteTail = animationFrame > animationPeriod ? spriteTail2 : spriteTail1;

                if (faceRight) {
                    drawSprite.DrawSprite(spriteId, x, y, 1, 1, true, false);
                    drawSprite.DrawSprite(spriteTail, x - 8, y, 1, 1, true, false);
                }
                else {
                    drawSprite.DrawSprite(spriteId, x, y, 1, 1, false, false);
                    drawSprite.DrawSprite(spriteTail, x + 8, y, 1, 1, false, false);
                }
            }
        }
        /// <summary>
        /// x and y are the enemy's centre. Grab boxes, awareness squares and both enemy sprites are
        /// offset from it by half their size.
        /// </summary>
        private abstract class Enemy {
            public EnemyType enemyType;
            public int x;
            public int y;

            public int grabWidth;
            public int grabHeight;

            public int xMoveDir;
            public int yMoveDir;

            public int idleMoveInterval;
            public int grabbedMoveInterval;

            public Fish target;
            public bool hasGrabbedTarget;
            public bool isBubbled;
            public int bubbleLifetime;

            public int animationOffset;
            public int animationFrame;
            public int animationPeriod = ENEMY_ANIMATION_PERIOD;
            public int bubbleOffsetX;
            public int bubbleOffsetY;

            public int awarenessRange;

            public bool escapeUp;

            public abstract void Draw(IDrawSprite drawSprite);

            public virtual void UpdateAnimation(int frame, int animateInterval) {

                animationFrame = (frame + animationOffset) % animateInterval;
            }
        }

        private class Robotrap : Enemy {
            public override void Draw(IDrawSprite drawSprite) {
                bool faceLeft = false;
                
                // animationFrame 0..31 divided by 8 gives states 0..3. That cycles idle 2, idle 1,
                // flipped idle 2, idle 1 every 32 ticks, and a held fish shows the grab sprite
                // instead.
                int state = Mathf.FloorToInt((float) animationFrame / animationPeriod);
                int sprite;
                switch (state) {
                    case 0:
                        sprite = S_ROBOTRAP_IDLE_2;
                        break;
                    case 1:
                    case 3:
                        sprite = S_ROBOTRAP_IDLE_1;
                        break;
                    case 2:
                        sprite = S_ROBOTRAP_IDLE_2;
                        faceLeft = true;
                        break;
                    default:
                        throw new NotSupportedException();
                }

                if (hasGrabbedTarget) {
                    sprite = S_ROBOTRAP_GRAB;
                }

                drawSprite.DrawSprite(sprite, x - 8, y - 4, 2, 1, faceLeft, false);

                if (isBubbled) {
                    drawSprite.DrawSprite(S_BUBBLE_BIG, x - 8, y - 8, 2, 2, false, false);
                }
            }
        }
        private class Cyberchomp : Enemy {
            public override void Draw(IDrawSprite drawSprite) {
                bool faceRight = xMoveDir > 0;

                // Jaw sprites alternate every 8 ticks and hold JAW_2 while carrying. The 16×16
                // body flips while moving right. The 8×8 jaw fills the lower-right quarter when
                // facing right and the lower-left quarter otherwise.
                int state = Mathf.FloorToInt((float) animationFrame / animationPeriod);
                int jawSprite;
                switch (state) {
                    case 0:
                    case 2:
                        jawSprite = S_CYBERCHOMP_JAW_2;
                        break;
                    case 1:
                    case 3:
                        jawSprite = S_CYBERCHOMP_JAW_1;
                        break;
                    default:
                        throw new NotSupportedException();
                }

                if (hasGrabbedTarget) {
                    jawSprite = S_CYBERCHOMP_JAW_2;
                }

                drawSprite.DrawSprite(S_CYBERCHOMP_BASE, x - 8, y - 8, 2, 2, faceRight, false);

                int xOffset = faceRight ? x : x - 8;
                drawSprite.DrawSprite(jawSprite, xOffset, y, 1, 1, faceRight, false);

                if (isBubbled) {
                    drawSprite.DrawSprite(S_BUBBLE_BIG, x - 8, y - 8, 2, 2, false, false);
                }
            }
        }
        #endregion Fish

        #region Map
        private class Seaweed {
            public int x;
            public int y;
            public bool flip;

            public int height;
        }

        /// <summary>
        /// Keeps a float position and a per-second velocity, with x and y as the rounded copy used
        /// for drawing and collisions. Callers run UpdatePosition and then ApplyPosition each tick.
        /// At 3 px/s the float moves 0.1 px per tick, so the rounded x changes about every 10
        /// ticks.
        /// </summary>
        private class MovingObject {
            public float fx;
            public float fy;
            public float dx;
            public float dy;

            public int x;
            public int y;

            public void UpdatePosition() {
                fx += dx * SECONDS_PER_TICK;
                fy += dy * SECONDS_PER_TICK;
            }
            public void ApplyPosition() {
                x = Mathf.RoundToInt(fx);
                y = Mathf.RoundToInt(fy);
            }
        }
        #region Hazards


        private class Mine : MovingObject {
            public MineSize size;
            public int width;
            public int height;

            public void Draw(IDrawSprite drawSprite) {
                int sprite, w, h;
                switch (size) {
                    case MineSize.Small:
                        sprite = S_MINE_SMALL;
                        w = 1;
                        h = 1;
                        break;
                    case MineSize.Big:
                        sprite = S_MINE_BIG;
                        w = 2;
                        h = 2;
                        break;
                    default:
                        throw new NotSupportedException();
                }

                // Centres the sprite on the mine using the collider size, which matches the tile
                // size: 8 for small, 16 for big.
                drawSprite.DrawSprite(sprite, x - width / 2, y - height / 2, w, h, false, false);
            }

            
        }

        enum MineSize {
            Small,
            Big
        }


        #region Bubbles

        enum BubbleSize {
            Tiny,
            Small,
            Medium,
            Big
        }
        private class Bubble : MovingObject {
            public float lifetime;
            public float totalLifetime;
            public int width;
            public int height;

            public BubbleSize size;
            
            /// <summary>
            /// The fraction of life left picks the size. With a 4-second life, Big lasts until 2.64
            /// s remain (about 41 ticks), Medium until 1.32 s, Small until 0.64 s, then Tiny. Width
            /// and height shrink with it, which also shrinks the hit box UpdateBubbles tests
            /// against enemies.
            /// </summary>
            public void UpdateSize() {
                float lifetimePercent = lifetime / totalLifetime;

                if(lifetimePercent > .66f) {
                    size = BubbleSize.Big;
                    width = 16;
                    height = 16;
                }
                else if(lifetimePercent > .33f) {
                    size = BubbleSize.Medium;
                    width = 8;
                    height = 8;
                } else if (lifetimePercent > .16f) {
                    size = BubbleSize.Small;
                    width = 6;
                    height = 6;
                } else {
                    size = BubbleSize.Tiny;
                    width = 4;
                    height = 4;
                }
            }

            public void Draw(IDrawSprite drawSprite) {
                // Tile counts are the collider size rounded up to 8 px: 16 gives 2×2, while 8, 6
                // and 4 give 1×1. The position is centred on the collider width rather than the
                // tile size.
                int w = Mathf.CeilToInt(width / 8f);
                int h = Mathf.CeilToInt(height / 8f);                
                int sprite;
                switch (size) {
                    case BubbleSize.Big:
                        sprite = S_BUBBLE_BIG;
                        break;
                    case BubbleSize.Medium:
                        sprite = S_BUBBLE_MID;
                        break;
                    case BubbleSize.Small:
                        sprite = S_BUBBLE_SMALL;
                        break;
                    case BubbleSize.Tiny:
                        sprite = S_BUBBLE_TINY;
                        break;
                    default:
                        throw new NotSupportedException();
                }
                
                drawSprite.DrawSprite(sprite, x - width / 2, y - height / 2, w, h, false, false);
            }
        }

        #endregion
        #endregion
        #endregion
        #endregion
        #region Model
        private class Cloud {
            public int x;
            public int moveInterval;

            public bool is3Wide;
        }

        /// <summary>
        /// Spawn intervals are used as tick moduli, must be positive, and default to 30. mineSpeed
        /// defaults to 0, which leaves mines still. enemyTypes may stay null only while
        /// maxEnemyCount and initialEnemySpawnCount are both 0.
        /// </summary>
        private class LevelInfo {
            public int width;
            public int height;
            public int[] tiles;

            public int kelpCount;
            public int mineCount;
            public float mineSpeed;

            public WeightedCollection<FishType> fishTypes;
            public int collectTarget;
            public int initialFishSpawnCount;
            public int fishSpawnInterval = 30;
            public int maxFishCount;

            public WeightedCollection<EnemyType> enemyTypes;
            public int initialEnemySpawnCount;
            public int enemySpawnInterval = 30;
            public int maxEnemyCount;
        }
        #endregion
        /// <summary>
        /// Stores each value once per weight point and picks a uniform index, so the odds are
        /// weight over total. Level 2's weights of 3, 2 and 1 give green 1/2, yellow 1/3 and red
        /// 1/6. A weight of 0 or less adds nothing, and GetRandom on an empty collection has no
        /// valid index to return.
        /// </summary>
        private class WeightedCollection<T> {
            readonly List<T> entries = new List<T>();

            public bool HasValues => entries.Count != 0;

            public void Add(T value, int weight) {
                for(int i = 0; i < weight; i++) {
                    entries.Add(value);
                }
            }

            public T GetRandom() {
                return entries[UnityEngine.Random.Range(0, entries.Count)];
            }
        }

        private enum FontId {
            System,
            Hookshot
        }

        /// <summary>
        /// The declaration order does not follow the flow of play. States change through
        /// SetGameState, except the initial Bootup set in OnStartGame.
        /// </summary>
        private enum GameState {
            Bootup,
            Title,
            HighScores,
            EnteringGame,
            NewLevel,
            Game,
            LevelComplete,
            GameOver
        }
    }
}
