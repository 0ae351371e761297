/*
 * Event handlers for a WPF map window: display toggles, two collector pickers, and a grid of
 * collection notices with their map view. Each picker is a hidden panel. The * key opens it,
 * typing filters rows from the COBRADOR table, and Enter or a double-click copies the chosen
 * collector number into its text box. Changing the notice collector, or either date picker, sets
 * _sw_filtro_cobrador_notificacion_cobro, then runs CargarNotificacionesCobros and then
 * DibujarMarcasEnElMapa. Selecting a notice centres and zooms the map on its coordinates and fills
 * the detail fields. Every query uses the shared connection con, which each method opens only when
 * it is closed.
 */
using Microsoft.Maps.MapControl.WPF;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Drawing.Imaging;


namespace MapView___MeldaZa
{
    public partial class frmMap : Window
    {


        #region FUNCIONES PARA MODIFICAR GENERAL


        /// <summary>
        /// The flag is set before txt_vendedor_pedido_TextChanged runs, so that run sees the new
        /// value. Both arguments are null, so the called handler must not rely on sender or e.
        /// </summary>
        private void chkTrazarPedidos_Unchecked(object sender, RoutedEventArgs e)
        {
            _sw_ocultar_recorrido_pedido = true;
            txt_vendedor_pedido_TextChanged(null, null);
        }

        /// <summary>
        /// The mirror of the Unchecked handler: it clears the hide flag and then re-runs the same
        /// text handler with null arguments.
        /// </summary>
        private void chkTrazarPedidos_Checked(object sender, RoutedEventArgs e)
        {
            _sw_ocultar_recorrido_pedido = false;
            txt_vendedor_pedido_TextChanged(null, null);
        }

        /// <summary>
        /// Checking and unchecking both re-run img_actualizar_MouseLeftButtonDown with null
        /// arguments, so that handler must work without a sender or mouse args.
        /// </summary>
        private void chkMostrarTexto_Checked(object sender, RoutedEventArgs e)
        {
            img_actualizar_MouseLeftButtonDown(null, null);
        }

        private void chkMostrarTexto_Unchecked(object sender, RoutedEventArgs e)
        {
            img_actualizar_MouseLeftButtonDown(null, null);
        }

        /// <summary>
        /// Setting IsChecked to true raises chkMostrarTexto's Checked event when the box was not
        /// already checked, and that event runs img_actualizar_MouseLeftButtonDown.
        /// </summary>
        private void form_Loaded(object sender, RoutedEventArgs e)
        {
            chkMostrarTexto.IsChecked = true;
        }

        /// <summary>
        /// Clearing the text raises txtBuscarRubro's TextChanged event, and any handler on it then
        /// runs with an empty filter.
        /// </summary>
        private void lblCancelarBuscarRubro_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txtBuscarRubro.Text = "";
        }

        /// <summary>
        /// The same pattern as the order toggles: the hide flag for the sales route is set first,
        /// then txt_vendedor_venta_TextChanged runs with null arguments.
        /// </summary>
        private void chkTrazarVentas_Unchecked(object sender, RoutedEventArgs e)
        {
            _sw_ocultar_recorrido_venta = true;
            txt_vendedor_venta_TextChanged(null, null);
        }

        private void chkTrazarVentas_Checked(object sender, RoutedEventArgs e)
        {
            _sw_ocultar_recorrido_venta = false;
            txt_vendedor_venta_TextChanged(null, null);
        }

        #endregion





        #region FUNCIONES PARA LOS COBROS




        #region FILTRO COBRADOR


        /// <summary>
        /// Confirms the first collector picker. It reads column 1 of the selected row, which is
        /// NUMCOBRADOR in both grid queries because they select CODCOBRADOR, NUMCOBRADOR,
        /// DESCOBRADOR in that order. The trimmed value goes into txt_cobradorC, the search text is
        /// cleared and the panel is hidden.
        /// </summary>
        private void LlevarCobrador()
        {
            // SelectedIndex is -1 when no row is selected, so nothing is copied and the panel
            // stays open.
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                txt_cobradorC.Text = (dgv_buscarcobradorC.Items[dgv_buscarcobradorC.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscarcobradorC.Text = "";
                sp_buscarcobradorC.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes the highlighted collector's number into the search box. That raises the box's
        /// TextChanged event, and the grid can be queried again with that number as the filter.
        /// </summary>
        private void dgv_buscarcobrador_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                txt_buscarcobradorC.Text = (dgv_buscarcobradorC.Items[dgv_buscarcobradorC.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// Double-click confirms the selection the same way as Enter in the search box.
        /// </summary>
        private void dgv_buscarcobrador_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                LlevarCobrador();
            }
        }

        /// <summary>
        /// Closing the panel clears the search text first. The next time the panel opens, it starts
        /// from an empty filter.
        /// </summary>
        private void TextBlockC_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscarcobradorC.Text = "";
            sp_buscarcobradorC.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills dgv_buscarcobradorC from the trimmed search text. Empty text lists every
        /// collector. Otherwise the rows are those whose NUMCOBRADOR or DESCOBRADOR contains the
        /// text, because the LIKE parameter wraps it in % on both sides. For example, "12" matches
        /// number 120 or any name containing 12.
        /// </summary>
        private void txt_buscarcobradorC_TextChanged(object sender, TextChangedEventArgs e)
        {
            #region opcion POS

            // Whitespace-only input counts as empty, so it lists all collectors.
            if (txt_buscarcobradorC.Text.Trim() == "")
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR";
                cmd.Connection = con;

                // con is shared by the whole window. It is opened here only if closed, and it is
                // closed again after the try in either case.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    // The reader serves only to test whether any rows exist. The DataTable is
                    // filled afterwards by a separate adapter.
                    SqlDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();

                    // When no rows come back, ItemsSource is not touched, so the grid keeps the
                    // list it showed before.
                    if (dr.HasRows == true)
                    {
                        // The reader must be closed before the adapter runs its own query on the
                        // same connection. A SqlConnection allows one open reader at a time unless
                        // multiple active result sets are enabled.
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);

                        dgv_buscarcobradorC.ItemsSource = dt.DefaultView;
                    }
                    else
                    {
                        dr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + ex, "Error", MessageBoxButton.OK);
                }

                // Reached after success and after a caught exception. An exception from con.Open
                // itself, which is outside the try, skips this line.
                con.Close();
            }
            else
            {
                // Same flow as the branch above, with the trimmed text bound as a LIKE parameter
                // rather than placed into the SQL string.
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR where numcobrador like @filtro or DESCOBRADOR like @filtro";
                cmd.Parameters.AddWithValue("@filtro", "%" + txt_buscarcobradorC.Text.Trim() + "%");
                cmd.Connection = con;

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);

                        dgv_buscarcobradorC.ItemsSource = dt.DefaultView;
                    }
                    else
                    {
                        dr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + ex, "Error", MessageBoxButton.OK);
                }
                con.Close();
            }

            #endregion
        }

        /// <summary>
        /// Enter confirms the highlighted collector through LlevarCobrador. Escape cancels the
        /// search; it does not change txt_cobradorC.
        /// </summary>
        private void txt_buscarcobradorC_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LlevarCobrador();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscarcobradorC.Text = "";
                sp_buscarcobradorC.Visibility = Visibility.Collapsed;
                // Escape clears the search and returns focus to the collector field.
                txt_cobradorC.Focus();
            }
        }

        /// <summary>
        /// Same as dgv_buscarcobrador_SelectionChanged: the highlighted NUMCOBRADOR goes into the
        /// search box.
        /// </summary>
        private void dgv_buscarcobradorC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                txt_buscarcobradorC.Text = (dgv_buscarcobradorC.Items[dgv_buscarcobradorC.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// Confirms through LlevarCobradorC. That method has the same body as LlevarCobrador, so
        /// both routes leave txt_cobradorC in the same state.
        /// </summary>
        private void dgv_buscarcobradorC_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                LlevarCobradorC();
            }
        }

        /// <summary>
        /// Copies NUMCOBRADOR (column 1) of the selected row into txt_cobradorC, clears the search
        /// and hides the panel. Nothing happens when no row is selected.
        /// </summary>
        private void LlevarCobradorC()
        {
            if (dgv_buscarcobradorC.SelectedIndex != -1)
            {
                txt_cobradorC.Text = (dgv_buscarcobradorC.Items[dgv_buscarcobradorC.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscarcobradorC.Text = "";
                sp_buscarcobradorC.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The multiply key (the numeric keypad *) opens the collector picker for txt_cobradorC and
        /// moves focus to its search box.
        /// </summary>
        private void txt_cobradorC_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                // Marks the key as handled, so handlers further along the route do not act on the
                // * press.
                e.Handled = true;
                sp_buscarcobradorC.Visibility = Visibility.Visible;
                txt_buscarcobradorC.Focus();
            }
        }

        /// <summary>
        /// Another close action for the first picker. It clears the search and hides the panel,
        /// like TextBlockC_MouseLeftButtonDown.
        /// </summary>
        private void TextBlock3_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscarcobradorC.Text = "";
            sp_buscarcobradorC.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Close action for the second picker, the one used by the notice filter.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            txt_buscarcobrador2C.Text = "";
            sp_buscarcobrador2C.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reacts to txt_cobrador2C. Empty text turns off the collector filter. Any other text
        /// turns it on, with the trimmed text as the exact NUMCOBRADOR to match. In both cases the
        /// notice list and the map are reloaded.
        /// </summary>
        private void txt_cobrador2_TextChanged(object sender, TextChangedEventArgs e)
        {
            #region opcion POS

            if (txt_cobrador2C.Text.Trim() == "")
            {
                #region opcion POS
                // With the flag off, CargarNotificacionesCobros uses the queries for all
                // collectors. The flag must be set before that call.
                _sw_filtro_cobrador_notificacion_cobro = false;

                // Clears the collector name shown next to the filter.
                lbl_descobrador_notificacion_cobro.Content = "";
                CargarNotificacionesCobros();
                DibujarMarcasEnElMapa();

                #endregion

            }
            else
            {
                #region opcion POS

                // With the flag on, CargarNotificacionesCobros adds C.numcobrador = @cobrador,
                // which is an exact match and not the LIKE match used by the pickers.
                _sw_filtro_cobrador_notificacion_cobro = true;

                try
                {
                    // The name lookup runs before the reload. If the lookup throws, the label is
                    // blanked and the notices and map are reloaded all the same.
                    lbl_descobrador_notificacion_cobro.Content = ConsultarDescobrador(txt_cobrador2C.Text);

                    CargarNotificacionesCobros();
                    DibujarMarcasEnElMapa();
                }
                catch (Exception ex)
                {
                    lbl_descobrador_notificacion_cobro.Content = "";
                    CargarNotificacionesCobros();
                    DibujarMarcasEnElMapa();
                }
                #endregion

            }

            #endregion
        }

        /// <summary>
        /// Returns DESCOBRADOR for an exact NUMCOBRADOR, or an empty string when no row matches or
        /// the value is NULL, since Convert.ToString gives "" for null and DBNull. It opens con
        /// only if con is closed and closes it only in that case, so a caller that already holds it
        /// open keeps it open.
        /// </summary>
        private string ConsultarDescobrador(string numcobrador)
        {
            SqlCommand cmd = new SqlCommand("SELECT DESCOBRADOR FROM COBRADOR WHERE NUMCOBRADOR = @numcobrador", con);
            cmd.Parameters.AddWithValue("@numcobrador", numcobrador);

            // Records whether this call opened the connection. The finally block then restores the
            // state the caller had.
            bool abrir = con.State == ConnectionState.Closed;
            if (abrir)
            {
                con.Open();
            }

            try
            {
                return Convert.ToString(cmd.ExecuteScalar());
            }
            finally
            {
                if (abrir)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Returns the collectors whose NUMCOBRADOR or DESCOBRADOR contains filtro. % and _ typed
        /// in filtro still act as LIKE wildcards. The adapter opens and closes con by itself when
        /// it is closed, and errors propagate to the caller.
        /// </summary>
        private DataTable ExtraerCobradoresFiltrados(string filtro)
        {
            SqlCommand cmd = new SqlCommand("SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR where numcobrador like @filtro or DESCOBRADOR like @filtro", con);
            cmd.Parameters.AddWithValue("@filtro", "%" + filtro + "%");

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Works on the first picker's controls: Enter confirms through LlevarCobrador, and Escape
        /// clears, hides and refocuses txt_cobradorC.
        /// </summary>
        private void txt_buscarcobradorP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LlevarCobrador();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscarcobradorC.Text = "";
                sp_buscarcobradorC.Visibility = Visibility.Collapsed;
                txt_cobradorC.Focus();
            }
        }

        /// <summary>
        /// Another way to fill dgv_buscarcobradorC from the search text. Unlike
        /// txt_buscarcobradorC_TextChanged, a filtered search with no matches leaves the grid with
        /// zero rows instead of the old list.
        /// </summary>
        private void BuscaCobrador_Cobro(object sender, TextChangedEventArgs e)
        {
            #region OPCION POS
            if (txt_buscarcobradorC.Text.Trim() == "")
            {
                // This unfiltered load is outside any try, so an error from
                // MisFunciones.ExtraerTabla reaches the caller of this handler.
                dgv_buscarcobradorC.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR").DefaultView;
            }
            else
            {
                try
                {
                    dgv_buscarcobradorC.ItemsSource = ExtraerCobradoresFiltrados(txt_buscarcobradorC.Text.Trim()).DefaultView;
                }
                catch (Exception ex)
                {
                    // A failed filtered query empties the grid instead of showing a message.
                    dgv_buscarcobradorC.ItemsSource = null;
                }
            }
            #endregion
        }


        #endregion


        #region FILTROS

        /// <summary>
        /// Each date change reloads the notices and then redraws the marks, in that order.
        /// </summary>
        private void dt_desde2C_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesCobros();
            DibujarMarcasEnElMapa();
        }

        private void dt_hasta2C_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesCobros();
            DibujarMarcasEnElMapa();
        }

        #endregion






        #region FUNCIONES PARA LAS NOTIFICACIONES DE COBROS


        /// <summary>
        /// Sets both notice date pickers to today. With the date-part bounds applied in
        /// CargarNotificacionesCobros, a load then covers today's notices from 00:00:00 to
        /// 23:59:59.
        /// </summary>
        private void PreparacionesNotificacionesCobros()
        {
            #region asigno formato de fecha filtro

            dt_desdeNOTIC.SelectedDate = DateTime.Now;
            dt_hastaNOTIC.SelectedDate = DateTime.Now;

            #endregion
        }

        /// <summary>
        /// Loads collection notices into dgv_notificacionesC. cmd holds a count and cmd3 holds the
        /// row list, both built on con. The list has CODNOTIFICACION, CODCOBRADOR (the collector
        /// number), CODCLIENTE (the client number), CODTIPONOTIFICACION, GPS_LATITUD, GPS_LONGITUD
        /// and FECGRA in that column order. The selection handlers read positions 0, 4 and 5, so
        /// that order must be kept. Status text goes to lbl_cant_mar_notif_cobros.
        /// </summary>
        private void CargarNotificacionesCobros()
        {
            // Shown until the load finishes. It is then replaced by the row count, or by the outer
            // catch's error text.
            lbl_cant_mar_notif_cobros.Content = "Conectando a BD.";

            try
            {
                #region OPCION POS

                #region definiciones

                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = con;

                SqlCommand cmd3 = new SqlCommand();
                cmd3.CommandType = System.Data.CommandType.Text;
                cmd3.Connection = con;
                // Chooses between the all-collector queries and the queries for one collector,
                // from the flag set in txt_cobrador2_TextChanged.
                if (_sw_filtro_cobrador_notificacion_cobro == false)
                {
                    #region cobranzas todos

                    cmd.CommandText = "SELECT count(codnotificacion) FROM NOTIFICACIONCOBRANZA WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL ";
                    // Inner joins to tiponotificacion, cobrador and clientes, so a notice with no
                    // matching row in any of them is not listed.
                    cmd3.CommandText = "SELECT N.codnotificacion as CODNOTIFICACION, C.numcobrador as CODCOBRADOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM NOTIFICACIONCOBRANZA N JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion JOIN cobrador C ON N.codcobrador = C.codcobrador JOIN clientes CL ON N.codcliente = CL.codcliente  WHERE n.FECGRA >= @1 AND n.FECGRA <= @2";

                    #endregion
                }
                else
                {
                    #region cobranzas por cobrador

                    // cmd counts only notices that have both GPS values, and it has no date
                    // parameters, so its figure is computed apart from the date range of cmd3.
                    cmd.CommandText = "SELECT count(N.codnotificacion) FROM notificacioncobranza N JOIN cobrador C ON N.codcobrador = C.codcobrador where C.numcobrador = @cobrador and N.GPS_LATITUD IS NOT NULL AND N.GPS_LONGITUD IS NOT NULL ";
                    cmd3.CommandText = "SELECT N.codnotificacion as CODNOTIFICACION, C.numcobrador as CODCOBRADOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM notificacioncobranza N JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion JOIN cobrador C ON N.codcobrador = C.codcobrador JOIN clientes CL ON N.codcliente = CL.codcliente where C.numcobrador = @cobrador and n.FECGRA >= @1 AND n.FECGRA <= @2";
                    // Each command needs its own copy of @cobrador, because a parameter belongs to
                    // the command it was added to.
                    cmd.Parameters.AddWithValue("@cobrador", txt_cobrador2C.Text.Trim());
                    cmd3.Parameters.AddWithValue("@cobrador", txt_cobrador2C.Text.Trim());

                    #endregion
                }

                // The dates go as parameters @1 and @2, from the date part of each picker. The
                // upper bound is that day at 23:59:59, so the whole day is included.
                cmd3.Parameters.AddWithValue("@1", (object)dt_desdeNOTIC.SelectedDate?.Date ?? DBNull.Value);
                // An empty picker binds DBNull. FECGRA compared with NULL is never true in SQL, so
                // an empty date gives an empty list.
                cmd3.Parameters.AddWithValue("@2", (object)dt_hastaNOTIC.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value);

                #endregion

                #region logica para crear el union de datos

                // Opened here because ExecuteScalar, used for the count inside the try, needs an
                // open connection, unlike the adapter.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    // As in the collector search, this reader only tests for rows and is closed
                    // before the adapter fills the table.
                    SqlDataReader dr = cmd3.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd3);
                        da.Fill(dt);

                        dgv_notificacionesC.ItemsSource = dt.DefaultView;
                        // The count runs after the reader is closed. The label shows the boxed
                        // integer from ExecuteScalar.
                        lbl_cant_mar_3C.Content = cmd.ExecuteScalar();
                    }
                    else
                    {
                        dr.Close();

                        // With no rows the grid is emptied and the count label set to "0", so old
                        // notices do not stay on screen.
                        dgv_notificacionesC.ItemsSource = null;
                        lbl_cant_mar_3C.Content = "0";
                    }
                }
                catch (Exception ex)
                {
                    // A query error is reported here. Execution then goes on to close con and
                    // update the labels.
                    MessageBox.Show("Exception al ejecutar consultas de la BD: " + ex, "Error", MessageBoxButton.OK);
                }

                con.Close();

                // The status label shows how many rows the grid holds. After a query error that
                // can be the list from an earlier load.
                lbl_cant_mar_notif_cobros.Content = dgv_notificacionesC.Items.Count;
                // Time of the last load attempt, formatted as day/month/year with 24-hour time.
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                #endregion

            }
            catch (Exception ex)
            {
                // Reached when con.Open or a step outside the inner try throws. Only this label
                // changes and the grid is left as it was.
                lbl_cant_mar_notif_cobros.Content = "Error al conectar BD.";
            }
            #endregion
        }


        #endregion

        #region MUESTRA EL DETALLE

        /// <summary>
        /// Shows the selected notice. It opens the right panel when it is collapsed and auto-show
        /// is checked, switches to the notice detail tabs, and centres the map when the row has
        /// coordinates. It then fills the date, collector, client and type details with one query
        /// each, keyed by the notice code.
        /// </summary>
        private void dgv_clientes_3C_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedIndex is -1 while the grid is reloaded or emptied, and nothing is done
                // then.
                if (dgv_notificacionesC.SelectedIndex != -1)
                {
                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }

                    _tabdetalles.SelectedItem = _tabCobro;
                    _tabCobroC.SelectedItem = _subTabNotificacionCobro;

                    // Column 0 is CODNOTIFICACION. It is the key for every detail query below and
                    // the label of the map mark.
                    string _coddetalle = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[0].ToString().Trim();
                   
                    object object_lat = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[4];
                    // A NULL coordinate becomes DBNull, and DBNull.ToString() gives "", so rows
                    // without GPS skip the map move but still get their details filled.
                    if (object_lat.ToString() != "")
                    {
                        object object_long = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[5];
                        if (object_long.ToString() != "")
                        {
                            // Both values are checked before this Location is built, so only rows
                            // with both coordinates move the map.
                            Location l = new Location();
                            l.Latitude = Convert.ToDouble(object_lat);
                            l.Longitude = Convert.ToDouble(object_long);
                            myMap.Center = l;
                            // Zoom 20 shows the area right around the single point.
                            myMap.ZoomLevel = 20;

                            // The previous mark is removed first, then a mark of kind
                            // "SUPER_NOTIF_COBRO" with zoom argument 0 is added for the selected
                            // notice.
                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_COBRO", _coddetalle, l, 0);

                            // This moves the pointer to half the map's width minus 10 and half
                            // its height, converted to screen pixels.
                            MoverCursorAlCentroDelMapa();
                        }
                    }

                    #region detalles



                    // Each detail is its own query, run through MisFunciones.ConsultarDatoRapido.
                    // Collector and client names are trimmed in SQL, and the client shows as first
                    // name, a space, then last name.
                    det_noti_cobro_fecha.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONCOBRANZA WHERE CODNOTIFICACION = " + _coddetalle + " ");
                    det_noti_cobro_cobrador.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESCOBRADOR)) FROM COBRADOR C JOIN NOTIFICACIONCOBRANZA N ON C.CODCOBRADOR = N.CODCOBRADOR WHERE N.CODNOTIFICACION = " + _coddetalle + " ");
                    det_noti_cobro_cliente.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONCOBRANZA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + _coddetalle + " ");
                    // The type grid has its own try, so a failure there only blanks that grid and
                    // leaves the text details filled.
                    try
                    {
                        dgv_detalle_notificacion_cobro.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONCOBRANZA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + _coddetalle + " ").DefaultView;
                    }
                    catch (Exception ex)
                    {
                        dgv_detalle_notificacion_cobro.ItemsSource = null;
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any other error in the handler, including a failed coordinate conversion, is
                // shown with the full exception text.
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + ex.ToString(), "Error");
            }
        }
        #endregion


        #region BUSCA POR COBRADOR COBRO

        /// <summary>
        /// Same close action as TextBlock_MouseLeftButtonDown_1 for the second picker.
        /// </summary>
        private void TextBlock2C_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscarcobrador2C.Text = "";
            sp_buscarcobrador2C.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills dgv_buscarcobradorC_notificacion the same way the first picker is filled. Empty
        /// text lists every collector, other text matches the number or name by substring, and an
        /// empty result leaves the grid's previous list in place.
        /// </summary>
        private void txt_buscarcobrador2C_TextChanged(object sender, TextChangedEventArgs e)
        {
            #region opcion POS

            // Whitespace-only text counts as empty.
            if (txt_buscarcobrador2C.Text.Trim() == "")
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR";
                cmd.Connection = con;

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);

                        dgv_buscarcobradorC_notificacion.ItemsSource = dt.DefaultView;
                    }
                    else
                    {
                        // No rows: the reader is closed and the grid is left unchanged.
                        dr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + ex, "Error", MessageBoxButton.OK);
                }

                con.Close();
            }
            else
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR where numcobrador like @filtro or DESCOBRADOR like @filtro";
                cmd.Parameters.AddWithValue("@filtro", "%" + txt_buscarcobrador2C.Text.Trim() + "%");
                cmd.Connection = con;

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt);

                        dgv_buscarcobradorC_notificacion.ItemsSource = dt.DefaultView;
                    }
                    else
                    {
                        dr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + ex, "Error", MessageBoxButton.OK);
                }
                con.Close();
            }

            #endregion
        }

        /// <summary>
        /// Enter confirms through LlevarCobrador2C. Escape clears and hides the second picker and
        /// returns focus to txt_cobrador2C.
        /// </summary>
        private void txt_buscarcobrador2C_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LlevarCobrador2C();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscarcobrador2C.Text = "";
                sp_buscarcobrador2C.Visibility = Visibility.Collapsed;
                txt_cobrador2C.Focus();
            }
        }

        /// <summary>
        /// Puts the highlighted collector number (column 1) into the second search box, which
        /// raises that box's TextChanged event.
        /// </summary>
        private void dgv_buscarcobrador2C_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                txt_buscarcobrador2C.Text = (dgv_buscarcobradorC_notificacion.Items[dgv_buscarcobradorC_notificacion.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// Double-click confirms the same way as Enter.
        /// </summary>
        private void dgv_buscarcobrador2C_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                LlevarCobrador2C();
            }
        }

        /// <summary>
        /// Copies NUMCOBRADOR of the selected row into txt_cobrador2C, which raises that box's
        /// TextChanged event. It then clears the search and hides the panel.
        /// </summary>
        private void LlevarCobrador2C()
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                txt_cobrador2C.Text = (dgv_buscarcobradorC_notificacion.Items[dgv_buscarcobradorC_notificacion.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscarcobrador2C.Text = "";
                sp_buscarcobrador2C.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The * key on the numeric keypad opens the second picker and marks the key handled, as
        /// the first collector box does.
        /// </summary>
        private void txt_cobrador2C_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true;
                sp_buscarcobrador2C.Visibility = Visibility.Visible;
                txt_buscarcobrador2C.Focus();
            }
        }

        /// <summary>
        /// Alternative filler for the second picker's grid. An empty filter loads every collector
        /// with no error handling. A failed filtered query clears the grid, and zero matches gives
        /// an empty grid.
        /// </summary>
        private void BuscaCobrador_NotificacionCobro(object sender, TextChangedEventArgs e)
        {
            #region opcion POS
            if (txt_buscarcobrador2C.Text.Trim() == "")
            {
                dgv_buscarcobradorC_notificacion.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR").DefaultView;
            }
            else
            {
                try
                {
                    dgv_buscarcobradorC_notificacion.ItemsSource = ExtraerCobradoresFiltrados(txt_buscarcobrador2C.Text.Trim()).DefaultView;
                }
                catch (Exception ex)
                {
                    dgv_buscarcobradorC_notificacion.ItemsSource = null;
                }
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Same steps as dgv_clientes_3C_SelectionChanged on dgv_notificacionesC. Columns 0, 4 and
        /// 5 give the code, latitude and longitude, and rows without both coordinates leave the map
        /// where it is.
        /// </summary>
        private void dgv_notif_cobros_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgv_notificacionesC.SelectedIndex != -1)
                {
                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }

                    _tabdetalles.SelectedItem = _tabCobro;
                    _tabCobroC.SelectedItem = _subTabNotificacionCobro;

                    // CODNOTIFICACION, used for the mark label and as the key of the four detail
                    // queries.
                    string _coddetalle = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[0].ToString().Trim();

                    object object_lat = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[4];
                    // DBNull coordinates turn into "", so this check skips the map for notices
                    // without GPS.
                    if (object_lat.ToString() != "")
                    {
                        object object_long = (dgv_notificacionesC.Items[dgv_notificacionesC.SelectedIndex] as DataRowView).Row.ItemArray[5];
                        if (object_long.ToString() != "")
                        {
                            Location l = new Location();
                            l.Latitude = Convert.ToDouble(object_lat);
                            l.Longitude = Convert.ToDouble(object_long);
                            myMap.Center = l;
                            myMap.ZoomLevel = 20;

                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_COBRO", _coddetalle, l, 0);

                            // The pointer lands near the map's centre on the screen.
                            MoverCursorAlCentroDelMapa();
                        }
                    }

                    #region detalles



                    // Fills the detail fields from separate lookups keyed by the notice code: the
                    // FECGRA date, the collector name and the client's full name.
                    det_noti_cobro_fecha.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONCOBRANZA WHERE CODNOTIFICACION = " + _coddetalle + " ");
                    det_noti_cobro_cobrador.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESCOBRADOR)) FROM COBRADOR C JOIN NOTIFICACIONCOBRANZA N ON C.CODCOBRADOR = N.CODCOBRADOR WHERE N.CODNOTIFICACION = " + _coddetalle + " ");
                    det_noti_cobro_cliente.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONCOBRANZA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + _coddetalle + " ");
                    // A failure of the type query blanks only dgv_detalle_notificacion_cobro. The
                    // catch has no variable because the exception is not used.
                    try
                    {
                        dgv_detalle_notificacion_cobro.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONCOBRANZA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + _coddetalle + " ").DefaultView;
                    }
                    catch
                    {
                        dgv_detalle_notificacion_cobro.ItemsSource = null;
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Errors outside the type query, such as a failed coordinate conversion or a
                // failed detail lookup, end up in this message box.
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + ex.ToString(), "Error");
            }
        }


        #endregion


    }
}
