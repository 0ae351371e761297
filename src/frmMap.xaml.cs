/*
 * Shows records from several data grids as clickable markers on a WPF map control and lets the
 * user store a corrected GPS position for a client. DibujarMarcasEnElMapa rebuilds the map from
 * the checked grids and calls Formatear_Marca_para_el_mapa for each row that has coordinates; that
 * call adds an icon layer and, for some kinds, a label layer. Clicking a client marker runs
 * cliente_CLICK, which fills the client panel, replaces the previous highlight with a blue
 * SUPER_CLIENTE marker through Quitar_Ultima_Marca_Del_Mapa, and loads the client's sales history.
 * It also stores the client number in str_seleccionado, which _AjustarFIN later uses to write new
 * coordinates to CLIENTES. All database work goes through the shared con connection, which is
 * opened when needed and closed after each use.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Maps.MapControl.WPF;

namespace MapView___MeldaZa
{
    public partial class frmMap : Window
    {
        /// <summary>
        /// Finishes a location adjustment: after confirmation it writes the coordinates shown in
        /// lbl_latitud and lbl_longitud to the selected client. Whether the user confirms or
        /// cancels, it then puts the map and side panels back into normal browsing mode.
        /// </summary>
        private void _AjustarFIN(object sender, RoutedEventArgs e)
        {
         
            // The prompt shows the exact label values that will be saved, so the user confirms
            // what is written, not what the map currently shows.
            if (MessageBox.Show("Seguro que desea cambiar la posicion a " + Environment.NewLine + " Latitud : " + lbl_latitud.Content + Environment.NewLine + " Longitud : " + lbl_longitud.Content + " ", "MapView - MeldaZa", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = "UPDATE CLIENTES SET GPS_LATITUD = @latitud, GPS_LONGITUD = @longitud, FECGRA = GETDATE(), FECGRACENSO = GETDATE() WHERE NUMCLIENTE = @numcliente";
                // Both coordinates are sent as the labels' text, so the stored value is whatever
                // those labels display at this moment.
                command.Parameters.AddWithValue("@latitud", Convert.ToString(lbl_latitud.Content));
                command.Parameters.AddWithValue("@longitud", Convert.ToString(lbl_longitud.Content));
                // str_seleccionado is set when a client marker is clicked; if it is null, the
                // empty string is sent and only a client whose number is empty would match.
                command.Parameters.AddWithValue("@numcliente", str_seleccionado ?? "");
                command.Connection = con;
                // The connection is shared by the whole form, so it is opened only when another
                // handler has not left it open.
                if (con.State == System.Data.ConnectionState.Closed)
                { con.Open(); }
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // A failed update is reported with the full exception text and does not stop
                    // the cleanup below or the refresh.
                    MessageBox.Show("No se pudo modificar la ubicacion, el mensaje de error es el siguiente: " + Environment.NewLine + Environment.NewLine + ex.ToString());
                }
                finally
                {
                    // The shared connection is closed after each use so that the next handler
                    // finds it closed and opens it again.
                    if (con.State == System.Data.ConnectionState.Open)
                    { con.Close(); }
                }
                // The img_actualizar click handler is run with null arguments so that the new
                // position is reloaded from the database.
                img_actualizar_MouseLeftButtonDown(null, null);
            }

            // The sw_chk_auto_* flags hold which automatic options were on before adjusting began;
            // they are restored here and then cleared below.
            if (sw_chk_auto_izq)
            { chk_automaticamente.IsChecked = true; }
            if (sw_chk_auto_der)
            { chk_der_auto.IsChecked = true; }
            
            // Removing the context menu and restoring the crosshair cursor ends adjust mode on the
            // map, whatever the answer to the prompt was.
            myMap.ContextMenu = null;
            myMap.Cursor = System.Windows.Input.Cursors.Cross;
            sw_chk_auto_izq = false;
            sw_chk_auto_der = false;
            Panel_coordenadas.Visibility = Visibility.Collapsed;
            btn_texto_cancelar.Visibility = Visibility.Collapsed;
            btn_mostrar_izq.Visibility = Visibility.Visible;
            btn_mostrar_der.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Inserts a dot as thousands separator into a digit string. Strings shorter than 4
        /// characters come back unchanged. Example: "1234567" becomes "1.234.567", and "-123456"
        /// becomes "-123.456".
        /// </summary>
        private string Ponerpuntos(String _cifra)
        {
            if (_cifra.Length < 4)
            {
                return _cifra;
            }
            else
            {
                int conta = 1;
                int longitud = _cifra.Length;
                // The loop walks from the right end. Each dot is inserted at index i-1, which lies
                // to the right of every index still to be visited, so the earlier positions do not
                // shift. conta counts digits so that a dot goes in every third step.
                for (int i = longitud; i >= 2; i--)
                {
                    if (conta == 3)
                    {
                        // If the character just left of the next dot would be a space or a minus
                        // sign, the string is returned as it is, so no dot follows a sign or a
                        // separating space. Example: "-123456" stops at "-123.456".
                        if (_cifra.Substring(i - 2, 1) == " " || _cifra.Substring(i - 2, 1) == "-")
                        {
                            return _cifra;
                        }
                        // Tracing "12345": at i=3 the string becomes "12" + "." + "345", and conta
                        // restarts at 1 for the next group.
                        _cifra = _cifra.Substring(0, i - 1) + "." + _cifra.Substring(i - 1, _cifra.Length - (i - 1));
                        conta = 1;
                    }
                    else
                    {
                        conta = conta + 1;
                    }
                }
                return _cifra;
            }
        }

        /// <summary>
        /// Removes the highlight marker that cliente_CLICK adds on top of the normal markers. The
        /// expected layer count is rebuilt from the lbl_cant_mar_* labels of the checked
        /// categories. The last child is removed only when the map holds more than that count,
        /// which assumes the highlight is always the layer added last.
        /// </summary>
        private void Quitar_Ultima_Marca_Del_Mapa()
        {
            int cantidad_marcas = 0;
            // With text shown, each client, order and order notification marker adds two
            // layers, the icon and its label, so those counts are doubled.
            if ((bool)chkMostrarTexto.IsChecked)//marcas o textos ?
            {
                if ((bool)ch_clientes.IsChecked) { cantidad_marcas = cantidad_marcas + (Convert.ToInt32(lbl_cant_mar_clientes.Content) * 2); }
                if ((bool)ch_pedidos.IsChecked) { cantidad_marcas = cantidad_marcas + (Convert.ToInt32(lbl_cant_mar_pedidos.Content) * 2); }
                if ((bool)ch_notificacionespedidos.IsChecked) { cantidad_marcas = cantidad_marcas + (Convert.ToInt32(lbl_cant_mar_notif_pedidos.Content) * 2); }
            }
            else
            {
                if ((bool)ch_clientes.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_clientes.Content); }
                if ((bool)ch_pedidos.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_pedidos.Content); }
                if ((bool)ch_notificacionespedidos.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_notif_pedidos.Content); }
            }
            // Sales, collections and their notifications never get a text layer in
            // Formatear_Marca_para_el_mapa, so they count once even when text is shown.
            if ((bool)ch_ventas.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_ventas.Content); }
            if ((bool)ch_notificacionesventas.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_notif_ventas.Content); }
            if ((bool)ch_cobros.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_cobros.Content); }
            if ((bool)ch_notificacionescobros.IsChecked) { cantidad_marcas = cantidad_marcas + Convert.ToInt32(lbl_cant_mar_notif_cobros.Content); }

            // When the counts are equal, no highlight is present, so nothing is removed. Example:
            // 10 client markers with text shown give 20 expected layers; with 21 children the 21st
            // layer is removed.
            if (myMap.Children.Count != cantidad_marcas)
            { myMap.Children.RemoveAt(myMap.Children.Count - 1); }
        }

        /// <summary>
        /// Clears the map and adds markers for every checked category in a fixed order: clients,
        /// orders, order notifications, sales, sales notifications, collections, collection
        /// notifications. Rows whose latitude column is blank are skipped. Any exception stops the
        /// remaining drawing and is shown in a message, so markers added up to that point stay on
        /// the map.
        /// </summary>
        private void DibujarMarcasEnElMapa()
        {
            try
            {
                // Clearing first means that the layer count matches only what this pass draws,
                // which Quitar_Ultima_Marca_Del_Mapa depends on.
                if (myMap.Children.Count > 0)
                { myMap.Children.Clear(); }
                //clientes------------------------
                if ((bool)ch_clientes.IsChecked)
                {
                    // Client rows use column 6 for latitude, column 7 for longitude, and columns 1
                    // and 2 for the text "number | name". cliente_CLICK later splits the tooltip
                    // at this "|" to find the row again.
                    for (int i = 0; i <= dgv_clientes.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[6];
                        if (latitud.ToString().Trim() != "")
                        {
                            object codigo = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[0];
                            string nom_comp = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[1] + " | " + (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[2];
                            object longitud = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[7];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);

                            object tipo_cliente = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[9];
                            // Only the exact text COMERCIANTE in column 9 gets the pink CLIENTE
                            // marker; any other value, including an empty one, gets the green
                            // CLIENTE_VILLA marker.
                            if (tipo_cliente.ToString() == "COMERCIANTE")
                            { Formatear_Marca_para_el_mapa("CLIENTE", nom_comp, location); }
                            else
                            {
                                Formatear_Marca_para_el_mapa("CLIENTE_VILLA", nom_comp, location);
                            }
                        }
                    }
                }
                //pedidos----------------------
                if ((bool)ch_pedidos.IsChecked)
                {
                    // correlativo numbers only the orders that get a marker, so a row without
                    // coordinates does not use up a number. Example: rows 0, 2 and 3 have
                    // coordinates, so they are labelled (1), (2) and (3).
                    int correlativo = 1;
                    for (int i = 0; i <= dgv_pedidos.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[5];
                        if (latitud.ToString().Trim() != "")
                        {   
                            string nom_comp = (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim() + " |  (" + correlativo.ToString() + ") " + (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[2];
                            correlativo++;
                            object longitud = (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[6];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);
                            // The grid row index is passed as the layer Tag, so pedido_CLICK can
                            // read the clicked marker's position in dgv_pedidos.
                            Formatear_Marca_para_el_mapa("PEDIDO", nom_comp, location, i);
                        }
                    }
                    // The route line is requested only after all order markers have been added,
                    // using the same latitude and longitude columns 5 and 6.
                    if ((bool)chkTrazarPedidos.IsChecked)
                    { TrazarLinea(dgv_pedidos, 5, 6); }
                    
                }
                //notif_pedidos------------
                if ((bool)ch_notificacionespedidos.IsChecked)
                {
                    for (int i = 0; i <= dgv_notificaciones_pedidos.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_notificaciones_pedidos.Items[i] as DataRowView).Row.ItemArray[4];
                        if (latitud.ToString().Trim() != "")
                        {
                            // The label combines column 0 with the client's surname, looked up by
                            // the client number in column 2; this runs one database query for each
                            // notification row with coordinates.
                            string nom_comp = (dgv_notificaciones_pedidos.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim() + " | " + MisFunciones.ConsultarDatoRapido("select rtrim(apellido) /*+ ' ' + rtrim(nombre)*/ from clientes where numcliente = '" + Convert.ToString((dgv_notificaciones_pedidos.Items[i] as DataRowView).Row.ItemArray[2]).Replace("'", "''") + "' ");
                            object longitud = (dgv_notificaciones_pedidos.Items[i] as DataRowView).Row.ItemArray[5];
                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud); 
                            location.Longitude = Convert.ToDouble(longitud);
                            Formatear_Marca_para_el_mapa("NOTIF_PEDIDO", nom_comp, location);
                        }
                    }
                }
                //ventas--------------
                if ((bool)ch_ventas.IsChecked)
                {
                    for (int i = 0; i <= dgv_ventas.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[6];
                        if (latitud.ToString().Trim() != "")
                        {
                            string nom_comp = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[1].ToString().Trim();
                            object longitud = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[7];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);
                            // As for orders, the row index in dgv_ventas is stored as the marker's
                            // Tag.
                            Formatear_Marca_para_el_mapa("VENTA", nom_comp, location, i);
                        }
                    }
                    if ((bool)chkTrazarVentas.IsChecked)
                    { TrazarLineaVenta(dgv_ventas, 6, 7); }
                }
                //notif_ventas
                if ((bool)ch_notificacionesventas.IsChecked)
                {
                    for (int i = 0; i <= dgv_notificaciones.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[4];
                        if (latitud.ToString().Trim() != "")
                        {
                            string nom_comp = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim();
                            object longitud = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[5];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);
                            Formatear_Marca_para_el_mapa("NOTIF_VENTA", nom_comp, location);
                        }
                    }
                }
                //cobros
                if ((bool)ch_cobros.IsChecked)
                {
                    for (int i = 0; i <= dgv_cobros.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[7];
                        if (latitud.ToString().Trim() != "")
                        {
                            string nom_comp = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[6].ToString().Trim();
                            object longitud = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[8];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);
                            Formatear_Marca_para_el_mapa("COBRO", nom_comp, location);
                        }
                    }
                }
                //notif_cobros
                if ((bool)ch_notificacionescobros.IsChecked)
                {
                    for (int i = 0; i <= dgv_notificacionesC.Items.Count - 1; i++)
                    {
                        object latitud = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[4];
                        if (latitud.ToString().Trim() != "")
                        {
                            string nom_comp = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim();
                            object longitud = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[5];

                            Location location = new Location();
                            location.Latitude = Convert.ToDouble(latitud);
                            location.Longitude = Convert.ToDouble(longitud);
                            Formatear_Marca_para_el_mapa("NOTIF_COBRO", nom_comp, location);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message shows the whole exception text, stack included.
                MessageBox.Show("Exception al dibujar las marcas en el mapa: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Builds one marker layer with an icon at the location, a trimmed tooltip and a Tag, and
        /// adds it to the map. _tipo selects the image and the click handler. It must be one of the
        /// listed kinds, because a BitmapImage left without a UriSource throws at EndInit. _tag
        /// defaults to 0.
        /// </summary>
        private void Formatear_Marca_para_el_mapa(string _tipo, string _tooltip, Location location, int _tag = 0)
        {
            var mapLayer = new MapLayer();
            var bitMapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitMapImage.BeginInit();
            switch (_tipo)
            {
                case "CLIENTE":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_rosa.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(cliente_CLICK);
                    // The text layer is added to the map before the icon layer, which is added at
                    // the end of the method. Each labelled marker therefore uses two children, and
                    // the icon is the later one.
                    if ((bool)chkMostrarTexto.IsChecked)
                    {
                        MapLayer layer2 = new MapLayer();
                        var textBlock = new TextBlock();
                        textBlock.Text = _tooltip;
                        textBlock.IsEnabled = false;
                        textBlock.FontWeight = FontWeights.Bold;
                        Location newLocation2 = new Location();
                        // The label is moved 0.00001 degrees of latitude north, about 1.1 m, which
                        // places it next to the icon without covering it.
                        newLocation2.Latitude = location.Latitude + 0.00001;
                        newLocation2.Longitude = location.Longitude;
                        layer2.AddChild(textBlock, newLocation2, PositionOrigin.Center);
                        myMap.Children.Add(layer2);
                    }
                    break;
                case "CLIENTE_VILLA":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_verde.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(cliente_CLICK);
                    if ((bool)chkMostrarTexto.IsChecked)
                    {
                        MapLayer layer2 = new MapLayer();
                        var textBlock = new TextBlock();
                        textBlock.Text = _tooltip;
                        textBlock.IsEnabled = false;
                        textBlock.FontWeight = FontWeights.Bold;
                        Location newLocation2 = new Location();
                        newLocation2.Latitude = location.Latitude + 0.00001;
                        newLocation2.Longitude = location.Longitude;
                        layer2.AddChild(textBlock, newLocation2, PositionOrigin.Center);
                        myMap.Children.Add(layer2);
                    }
                    break;
                case "PEDIDO":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_verde3.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(pedido_CLICK);
                    if ((bool)chkMostrarTexto.IsChecked)
                    {
                        MapLayer layer2 = new MapLayer();
                        var textBlock = new TextBlock();
                        //para imprimir lo que hay después del "|"
                        string txt = _tooltip;
                        // For orders, the label keeps only the text after the "|" and the
                        // character that follows it. Example: "123 |  (4) Juan" becomes " (4)
                        // Juan", while the tooltip keeps the full text.
                        for (int x = 0; x <= txt.Length - 1; x++)
                        {
                            if (txt.Substring(x, 1) == "|")
                            {
                                txt = txt.Substring(x + 2);
                            }
                        }
                        textBlock.Text = txt;
                        textBlock.IsEnabled = false;
                        textBlock.FontWeight = FontWeights.Bold;
                        Location newLocation2 = new Location();
                        newLocation2.Latitude = location.Latitude + 0.00001;
                        newLocation2.Longitude = location.Longitude;
                        layer2.AddChild(textBlock, newLocation2, PositionOrigin.Center);
                        myMap.Children.Add(layer2);
                    }
                    break;
                case "NOTIF_PEDIDO":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_verde5.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(notif_pedido_CLICK);
                    if ((bool)chkMostrarTexto.IsChecked)
                    {
                        MapLayer layer2 = new MapLayer();
                        var textBlock = new TextBlock();
                        textBlock.Text = _tooltip;
                        textBlock.IsEnabled = false;
                        textBlock.FontWeight = FontWeights.Bold;
                        Location newLocation2 = new Location();
                        newLocation2.Latitude = location.Latitude + 0.00001;
                        newLocation2.Longitude = location.Longitude;
                        layer2.AddChild(textBlock, newLocation2, PositionOrigin.Center);
                        myMap.Children.Add(layer2);
                    }
                    break;
                // Sales, collections and their notifications only get an icon, never a text layer,
                // whatever chkMostrarTexto says.
                case "VENTA":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_rosa3.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(venta_CLICK);
                    break;
                case "NOTIF_VENTA":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_rosa5.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(notif_venta_CLICK);
                    break;
                case "COBRO":
                    bitMapImage.UriSource = new Uri("Images/marca_naranja_1.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(cobro_CLICK);
                    break;
                case "NOTIF_COBRO":
                    bitMapImage.UriSource = new Uri("Images/marca_naranja_2.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(notif_cobro_CLICK);
                    break;
                // The SUPER_ kinds are blue highlight versions. Only SUPER_CLIENTE gets a click
                // handler and a context menu whose "Ajustar ubicacion" item starts the location
                // adjustment.
                case "SUPER_CLIENTE":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_azul.png", UriKind.RelativeOrAbsolute);
                    mapLayer.MouseLeftButtonDown += new MouseButtonEventHandler(cliente_CLICK);
                    ContextMenu mm = new ContextMenu();
                    mapLayer.ContextMenu = mm;
                    MenuItem mnu_ajustar = new MenuItem();
                    mnu_ajustar.Header = "Ajustar ubicacion";
                    mnu_ajustar.Click += new System.Windows.RoutedEventHandler(_Ajustar);
                    mm.Items.Add(mnu_ajustar);
                    break;
                case "SUPER_PEDIDO":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_azul3.png", UriKind.RelativeOrAbsolute);
                    break;
                case "SUPER_NOTIF_PEDIDO":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_azul5.png", UriKind.RelativeOrAbsolute);
                    break;
                case "SUPER_VENTA":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_azul3.png", UriKind.RelativeOrAbsolute);
                    break;
                case "SUPER_NOTIF_VENTA":
                    bitMapImage.UriSource = new Uri("Images/marca_grande_azul5.png", UriKind.RelativeOrAbsolute);
                    break;
                case "SUPER_COBRO":
                    bitMapImage.UriSource = new Uri("Images/marca_azul_1.png", UriKind.RelativeOrAbsolute);
                    break;
                case "SUPER_NOTIF_COBRO":
                    bitMapImage.UriSource = new Uri("Images/marca_azul_2.png", UriKind.RelativeOrAbsolute);
                    break;
                // An unknown kind leaves UriSource unset, and EndInit below then throws.
                default: break;
            }
            // Decoding at 25 px height sets the icon size, and Stretch.None keeps the image at
            // that decoded size instead of filling the 150-high Image element.
            bitMapImage.DecodePixelHeight = 25;
            bitMapImage.EndInit();
            Image imagen = new Image();
            imagen.Height = 150;
            imagen.Source = bitMapImage;
            imagen.Stretch = System.Windows.Media.Stretch.None;
            mapLayer.AddChild(imagen, location, PositionOrigin.Center);
            // The tooltip is trimmed because cliente_CLICK compares its text with the grid's
            // trimmed client numbers.
            mapLayer.ToolTip = _tooltip.Trim();
            // The Tag is the grid row index for orders and sales, and 0 for all other kinds.
            mapLayer.Tag = _tag;
            myMap.Children.Add(mapLayer);
        }

        /// <summary>
        /// Runs when a client marker is clicked. It finds the client row from the marker's tooltip,
        /// fills the client panel, moves the blue highlight to that client and fills dgv_historial
        /// with the client's budgets, grouped by date. str_seleccionado is updated here for later
        /// use by _AjustarFIN.
        /// </summary>
        private void cliente_CLICK(object sender, MouseEventArgs e)
        {
            // Marking the event handled stops the click from reaching the map control as well.
            e.Handled = true;
            MapLayer mm = sender as MapLayer;
            

            // The right panel is opened only when it is hidden and the automatic option for it is
            // checked.
            if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
            { btn_mostrar_der_Click(null, null); }
            _tabdetalles.SelectedItem = _tabCliente;
            string codigo_cliente = "";

            try
            {
                string txt = mm.ToolTip.ToString();
                // The client number is the tooltip text before the first "|". A SUPER_CLIENTE
                // tooltip holds only the number and has no "|", so the whole text is used and
                // str_seleccionado keeps its earlier value.
                for (int i = 0; i <= txt.Length - 1; i++)
                {
                    if (txt.Substring(i, 1) == "|")
                    { txt = txt.Substring(0, i).Trim(); str_seleccionado = txt; break; }
                }

                // The first row whose trimmed column 1 equals the number is used. If no row
                // matches, codigo_cliente stays empty and the history query below runs with an
                // empty code.
                for (int i = 0; i <= dgv_clientes.Items.Count - 1; i++)
                {
                    object nu_cli = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[1];
                    if (nu_cli.ToString().Trim() == txt)
                    {
                        codigo_cliente = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[0].ToString();
                        string nom_comp = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[1] + " | " + (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[2];
                        object direccion = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[3];
                        object zona = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[4];
                        object barrio = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[5];
              
                        lbl_cliente.Content = nom_comp;
                        lbl_direccion.Content = direccion;
                        lbl_barrio.Content = barrio;
                        lbl_zona.Content = zona;

                        object latitud = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[6];
                        object longitud = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[7];
                        Location location = new Location();
                        location.Latitude = Convert.ToDouble(latitud);
                        location.Longitude = Convert.ToDouble(longitud);
                       
                        // The previous highlight must be removed before the new one is added.
                        // Otherwise the last-child removal in Quitar_Ultima_Marca_Del_Mapa would
                        // no longer find the highlight as the last layer.
                        Quitar_Ultima_Marca_Del_Mapa();
                        Formatear_Marca_para_el_mapa("SUPER_CLIENTE", nu_cli.ToString(), location);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception al depositar datos en el panel del cliente : " + ex, "Error",
                MessageBoxButton.OK);
            }

            //aca buscamos las ultimas ventas
            SqlCommand helperCommand = new SqlCommand();
            helperCommand.CommandType = System.Data.CommandType.Text;
            // FECHA keeps the first 11 characters of the date as text (SUBSTRING from 0 for 12
            // returns 11 characters), and VALOR is exempt plus taxed plus VAT totals minus
            // discount, with nulls counted as 0, as a whole number in text form.
            helperCommand.CommandText = " select SUBSTRING(CAST(FECHAPRESUPUESTO as VARCHAR),0,12) as FECHA, max(v.DESVENDEDOR) as VENDEDOR, cast( cast(sum(isnull(TOTALEXENTA,0)) + sum(isnull(TOTALGRAVADA,0)) + sum(isnull(TOTALIVA,0)) - sum(isnull(TOTALDESCUENTO,0)) as numeric) as varchar) as VALOR  from PRESUPUESTOVENTAS p  join VENDEDOR v on v.CODVENDEDOR = p.CODVENDEDOR  where CODCLIENTE = @codcliente group by FECHAPRESUPUESTO  order by FECHAPRESUPUESTO desc ";
            helperCommand.Parameters.AddWithValue("@codcliente", codigo_cliente);
            helperCommand.Connection = con;
            if (con.State == System.Data.ConnectionState.Closed)
            { con.Open(); }
            try
            {
                // The reader is used only to test whether there are rows. When it finds some, the
                // adapter runs the same command a second time to fill the table.
                SqlDataReader foundsqlqueryresult = helperCommand.ExecuteReader();
                System.Data.DataTable dt = new System.Data.DataTable();
                if (foundsqlqueryresult.HasRows)
                {
                    // The reader must be closed before Fill, because the shared connection cannot
                    // run the adapter's command while a reader is still open on it.
                    foundsqlqueryresult.Close();
                    SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(helperCommand);
                    da.Fill(dt);
                    dgv_historial.ItemsSource = dt.DefaultView;
                }
                else
                {
                    foundsqlqueryresult.Close();
                    dgv_historial.ItemsSource = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error",
                MessageBoxButton.OK);
            }
            // Closing here returns the shared connection to closed after the history lookup,
            // whether the lookup succeeded or failed.
            con.Close();
        }
    }
}
