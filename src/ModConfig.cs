/*
 * Loads the server-side BolaConfig from BolaConfig.json. It writes defaults when the file is
 * missing or fails to load, and otherwise rewrites the file through the copy constructor; clients
 * only record the world.
 */
#nullable enable

using Vintagestory.API.Common;

namespace Bola;

internal static class ModConfig {
	public static IWorldAccessor? world;
	public static BolaConfig? serverConfig;

	public static void ReadConfig(ICoreAPI api) {
		world = api.World;

		if (api.Side == EnumAppSide.Server) {
			try {
				serverConfig = LoadConfig(api);

				if (serverConfig == null) {
					GenerateConfig(api);
					serverConfig = LoadConfig(api);
				}
				else {
					GenerateConfig(api, serverConfig);
				}
			}
			catch {
				// Any load failure replaces the file with defaults.
				GenerateConfig(api);
				serverConfig = LoadConfig(api);
			}
		}
	}

	private static BolaConfig? LoadConfig(ICoreAPI api) {
		return api.LoadModConfig<BolaConfig>("BolaConfig.json");
	}

	private static void GenerateConfig(ICoreAPI api) {
		api.StoreModConfig(new BolaConfig(), "BolaConfig.json");
	}

	private static void GenerateConfig(ICoreAPI api, BolaConfig previousConfig) {
		api.StoreModConfig(new BolaConfig(previousConfig), "BolaConfig.json");
	}
}
