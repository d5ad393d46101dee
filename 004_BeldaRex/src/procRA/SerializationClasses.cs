namespace procRA
{
    public enum LicenceType
    {
        /// <summary>
        /// This is a limited edition .. Designed for a school library.. 
        /// Only runs in Library mode (no projects can be saved) , maximum of 4 machines in lab, and no operating system
        /// queued uniplementations
        /// or foles changes (licence in the install dir)
        /// // based on old single use licence version number 300 ... v 3
        /// System would be forced onto full library mode if number of activations over 4 ( and possibly deactivate older ones?  
        /// .. system will keep a count of the activations of this type licence (0=4) .. once the count returns to 0, the system must be re-installed
        /// </summary>
        
        ZUSLS=0,

        /// <summary>
        /// Similar to the above (.. but not limited to 4 machines (unlimited)
        /// </summary>
        ZUSSL = 1,
        /// <summary>
        /// for up to 5 machines, with physical limitations as above and 100% secure. 
        /// </summary>
        ZU05UL =2,
        /// <summary>
        /// For up to 10 Machines, individually unsecured licence (outside individual machine licence. (can be nuked by : file copy, OS transfer, etc) 
        /// Also contains advanced training software
        /// </summary>
        ZU10UL = 3,
        /// <summary>
        /// 15 machines , fully unsecure (except for individual system licence
        /// Also contains track N trace, cell counter, 3D Plant, Zu3D Web
        /// </summary>
        ZU15UL = 4,


        /// <summary>
        /// 20 machines, individually secure as above
        /// </summary>
        ZU20UL=5,
        /// <summary>
        /// Unlimited machines.. (uniquely secure, and all modules).. 
        /// Contains ZC, all other modules, help, examples ...
        /// </summary>
        ZUA5UL = 6,

        // partial secured studio licenece (level 1).. can be deactivated OR based on the serial number of the dongle attached to the machine.  

        ZUSSULP = 7,
        /// <summary>
        /// The explicit numbers fix the value stored for each licence type, so existing ones must
        /// not change.
        /// </summary>
        ZUSSULS = 8,

        ZUMSL=9,        
        ZUUSL=10,

        /// <summary>
        /// Unknown takes the next value, 11.
        /// </summary>
        Unknown
    }


    /// <summary>
    /// There are 3 levels of security ( 1 = partial, 2 = full(hardware), 3 = Modules + Hardware)
    /// </summary>
    /// <remarks>Originally there were 4</remarks>
    /// <remarks>Level three is partial aswell... It just contains Advancd + Cell counters!</remarks>
    public enum LicenceSecurityType
    {
        /// <summary>
        /// Unknown is 0, so each LevelN has the value N + 1.
        /// </summary>
        Unknown=0,        
        Level0=1,
        Level1=2,
        Level2=3,
        Level3=4
    }

    

    public enum ProductType
    {
        /// <summary>
        /// Unknown is 0, so an unset value reads as Unknown.
        /// </summary>
        Unknown= 0,Original = 1, Studio3 = 2
    }

    public enum DeploymentRegistrtaionType
    {
        /// <summary>
        /// Unknown is 0, so an unset value reads as Unknown.
        /// </summary>
        Unknown=0,Indivdual=1,Networked=2        
    }
}
