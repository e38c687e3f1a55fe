/* Stand-in for AMD's FidelityFX API header that the Linux builder tools carry (include/ffx_api/ffx_api.h): its
 * presence is how the launcher tells that these tools can build AMD FSR 4 against the player's own Vulkan library
 * (MakeGameCommand.FsrBuilds). The stand-in make_game.py reads nothing from it. */
#pragma once
#define FFX_API_STAND_IN 1
