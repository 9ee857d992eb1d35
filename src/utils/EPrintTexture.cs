/*
 * Declares a fixed set of named values in one enum, with no members or logic.
 */
namespace Footprints.src.utils
{
    public enum EPrintTexture
    {
        bear, 
        chicken, 
        deer, 
        fox, 
        elk, 
        gazelle, 
        goat, 
        hare, 
        hyena, 
        moose, 
        pig, 
        raccoon, 
        sheep, 
        wolf, 
        bowtorn, 
        drifter, 
        locust, 
        shiver, 
        player, 
        playerCustom, 
        fallback, 
        /// <summary>
        /// Underlying values follow declaration order, from bear as 0 to strigopidae as 50.
        /// Inserting or reordering members shifts the numbers of every later one, which changes
        /// anything stored as an integer.
        /// </summary>
        horse,
        cat,
        playerfox,
        playerkobold,
        auroch,
        bird,
        duck,
        hedgehog,
        squirrel,
        yak,
        dragon,

        dasyuridae, 
        meiolaniidae,
        bovinae,
        diprotodontidae,
        thylacoleonidae,
        vombatidae,
        elephantidae,
        spheniscidae,
        manidae,
        acanthisittidae,
        aegothelidae,
        anatidae,
        apterygidae,
        aptornithidae,
        dinornithidae,
        emeidae,
        megalapterygidae,
        rallidae,
        strigopidae
    }
}
